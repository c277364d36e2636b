/*
 * Draws a dotted yellow route on the map from the local player to the truck, using pooled copies
 * of the game's own backtrack point prefab. Every 0.25 s RefreshPath computes a NavMesh path and
 * samples points along it at the game's point spacing. Every frame Render places the pooled dots,
 * and Animate pulses them in order at the game's point wait interval. A new map or level generator
 * resets everything, and the truck position is cached once found.
 */
using System.Collections.Generic;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;
using UnityEngine.AI;

namespace RepoClientTools.Features;

internal sealed class TruckRoute : Feature
{
	public static readonly Color RouteColor = new Color(1f, 0.85f, 0.12f);
	private readonly List<MapBacktrackPoint> dots = new List<MapBacktrackPoint>();
	private readonly List<Vector3> positions = new List<Vector3>();
	private NavMeshPath path;
	private Map owner;
	private MapBacktrack vanilla;
	private LevelGenerator generator;
	private Vector3 destination;
	private bool hasDestination;
	private float nextRefresh;
	private float nextPulse;
	private int pulseIndex;
	private int renderedCount;

	public override string Category => "Map";
	public override string Key => "TruckRoute";
	public override string Label => "Truck route (yellow dots)";
	public override string JapaneseLabel => "トラックへの点線ルート（黄色）";

	public override void Tick()
	{
		Map map = Map.Instance;
		PlayerAvatar player = LocalGame.Player;
		if (!map || !LocalGame.InLevel || !LocalGame.IsAlive(player))
		{
			if (owner)
				Reset();
			return;
		}
		if (owner != map || generator != LevelGenerator.Instance)
		{
			Reset();
			owner = map;
			generator = LevelGenerator.Instance;
		}
		if (!map.Active)
		{
			HideDots();
			nextRefresh = 0f;
			return;
		}
		if (Time.unscaledTime >= nextRefresh)
		{
			nextRefresh = Time.unscaledTime + 0.25f;
			RefreshPath(player);
		}
		Render(map);
	}

	private void RefreshPath(PlayerAvatar player)
	{
		// Clearing first means any early return leaves no points, so Render stops every dot shown
		// before.
		positions.Clear();
		if (!hasDestination)
			hasDestination = LocalGame.TryGetTruck(generator, out destination);
		if (!hasDestination)
			return;
		if (!vanilla)
		{
			// The game's backtrack component is searched under the map, then anywhere including
			// inactive objects. If it or its prefab lacks what is needed, it is dropped and sought
			// again next refresh.
			vanilla = owner.GetComponentInChildren<MapBacktrack>(true);
			if (!vanilla)
				vanilla = Object.FindFirstObjectByType<MapBacktrack>(FindObjectsInactive.Include);
			if (!vanilla || !vanilla.pointPrefab)
			{
				vanilla = null;
				return;
			}
			MapBacktrackPoint prefab = vanilla.pointPrefab.GetComponent<MapBacktrackPoint>();
			if (!prefab || !prefab.spriteRenderer || prefab.curve == null)
			{
				vanilla = null;
				return;
			}
		}
		path ??= new NavMeshPath();
		Vector3 from = LocalGame.NavmeshPosition(player);
		// The truck position is snapped to the NavMesh within 1.5 units when possible, and only
		// complete paths are used.
		Vector3 to = NavMesh.SamplePosition(destination, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)
			? hit.position
			: destination;
		if (!NavMesh.CalculatePath(from, to, NavMesh.AllAreas, path) ||
			path.status != NavMeshPathStatus.PathComplete)
			return;
		float spacing = vanilla.spacing;
		if (spacing <= 0f)
			return;
		var corners = path.corners;
		// remaining carries leftover distance across corners, so spacing stays even along the
		// whole path, e.g. spacing 2 over two 3-unit segments places points at 2, 4 and 6, and
		// none at the player. remaining stays positive, so a zero-length segment never divides by
		// zero.
		float remaining = spacing;
		for (int i = 1; i < corners.Length; i++)
		{
			Vector3 a = corners[i - 1];
			Vector3 delta = corners[i] - a;
			float length = delta.magnitude;
			while (remaining <= length)
			{
				positions.Add(a + delta * (remaining / length));
				remaining += spacing;
			}
			remaining -= length;
		}
	}

	private void Render(Map map)
	{
		for (int i = 0; i < positions.Count; i++)
		{
			// The pool grows on demand and never shrinks; dots past the current count are stopped
			// instead.
			if (i == dots.Count)
			{
				MapBacktrackPoint created = Object.Instantiate(
						vanilla.pointPrefab,
						vanilla.transform)
					.GetComponent<MapBacktrackPoint>();
				dots.Add(created);
			}
			MapBacktrackPoint dot = dots[i];
			Vector3 position = positions[i];
			dot.transform.position = MapAccess.ToMapPosition(map, position);
			if (!dot.gameObject.activeSelf)
				dot.gameObject.SetActive(true);
		}
		for (int i = positions.Count; i < renderedCount; i++)
			StopDot(dots[i]);
		renderedCount = positions.Count;
		Animate(map);
	}

	/// <summary>
	/// Shows one dot per wait interval on scaled time. After the last dot it waits until none are
	/// still animating, then starts again from the first.
	/// </summary>
	private void Animate(Map map)
	{
		if (renderedCount == 0)
		{
			pulseIndex = 0;
			nextPulse = 0f;
			return;
		}
		if (Time.time < nextPulse)
			return;
		if (pulseIndex >= renderedCount)
		{
			for (int i = 0; i < renderedCount; i++)
			{
				if (dots[i].animating)
					return;
			}
			pulseIndex = 0;
		}
		MapBacktrackPoint dot = dots[pulseIndex];
		MapLayer layer = map.GetLayerParent(positions[pulseIndex].y + 1f);
		dot.spriteRenderer.color = RouteColor;
		// Passes true only when a floor layer is found and it is the player's floor.
		dot.Show(layer && layer.layer == map.PlayerLayer);
		pulseIndex++;
		nextPulse = Time.time + vanilla.pointWait;
	}

	private void StopDot(MapBacktrackPoint dot)
	{
		dot.gameObject.SetActive(false);
		dot.animating = false;
		// Zero scale hides the dot until the next Show call.
		dot.transform.localScale = Vector3.zero;
	}

	private void HideDots()
	{
		for (int i = 0; i < renderedCount; i++)
		{
			if (dots[i])
				StopDot(dots[i]);
		}
		renderedCount = 0;
		pulseIndex = 0;
		nextPulse = 0f;
		positions.Clear();
	}

	/// <summary>
	/// Destroys the pooled dots and forgets the truck position, so both are rebuilt for the next
	/// map.
	/// </summary>
	public override void Reset()
	{
		HideDots();
		foreach (MapBacktrackPoint dot in dots)
		{
			if (dot)
				Object.Destroy(dot.gameObject);
		}
		dots.Clear();
		owner = null;
		vanilla = null;
		generator = null;
		hasDestination = false;
		nextRefresh = 0f;
	}
}
