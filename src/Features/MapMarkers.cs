/*
 * Abstract base for map features that draw one dot per target on the in-game map, with an optional
 * text caption beside it. Tick runs at most about every 0.13 s of unscaled time, asks the subclass
 * for targets through Targets, and reuses or creates a Marker per distinct target. It then places,
 * scales and tints the marker, and destroys markers whose targets no longer appear. The dot
 * sprite, caption font and backdrop sprite are created once and shared by all markers, along with
 * the template renderer and map camera, until Reset releases them when the map changes or the
 * player leaves play.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

internal abstract class MapMarkers : Feature
{
	/// <summary>
	/// Map the markers were built under; a different map instance triggers Reset, because markers
	/// are parented to the old map's overlay.
	/// </summary>
	private Map owner;
	private SpriteRenderer template;
	private Sprite sprite;
	private Texture2D texture;
	private Camera camera;
	private Font captionFont;
	private Sprite captionPanel;
	private float nextRefresh;
	/// <summary>
	/// Markers keyed by target; current holds the targets seen in this refresh, and expired is
	/// scratch space, because the dictionary cannot be changed while it is enumerated.
	/// </summary>
	private readonly Dictionary<Component, Marker> markers = new Dictionary<Component, Marker>();
	private readonly HashSet<Component> current = new HashSet<Component>();
	private readonly List<Component> expired = new List<Component>();

	public override string Category => "Map";

	public override FeatureOption Option { get; }

	protected MapMarkers(
		ConfigFile config,
		string key,
		string caption,
		string captionJa,
		bool captionsByDefault = false)
	{
		// The bound entry lives in the "Map" section, and its value is read on each refresh as the
		// switch for drawing captions.
		Option = new FeatureOption(caption, captionJa,
			config.Bind("Map", key, captionsByDefault, caption));
	}

	protected abstract Color Tint { get; }
	protected abstract bool Diamond { get; }
	/// <summary>
	/// Null targets and repeated targets are skipped by Tick, so subclasses need not filter them.
	/// </summary>
	protected abstract IEnumerable<(Component target, string caption)> Targets(bool captions);
	protected virtual Color TintFor(Component target) => Tint;
	/// <summary>
	/// Returning null makes the caption colour derive from the marker tint instead.
	/// </summary>
	protected virtual Color? CaptionTint(Color markerTint) => null;
	protected virtual bool EmphasizeCaptions => false;

	public override void Tick()
	{
		Map map = Map.Instance;
		// Reset runs only while owner is set, so it is not repeated every frame outside a level.
		if (!map || !LocalGame.InLevel || !LocalGame.IsAlive(LocalGame.Player))
		{
			if (owner)
				Reset();
			return;
		}
		if (owner != map)
		{
			Reset();
			owner = map;
		}
		if (!map.Active)
		{
			// A closed map hides the dots but keeps them, and zeroing nextRefresh makes reopening
			// refresh at once.
			foreach (Marker marker in markers.Values)
			{
				if (marker.Dot)
					marker.Dot.gameObject.SetActive(false);
			}
			nextRefresh = 0f;
			return;
		}
		if (Time.unscaledTime < nextRefresh)
			return;
		nextRefresh = Time.unscaledTime + 0.13f;

		if (!template)
		{
			// The map's valuable object supplies the template whose layer and sorting settings
			// every dot copies; until it exists, nothing is drawn.
			MapValuable valuable = map.ValuableObject
				? map.ValuableObject.GetComponent<MapValuable>()
				: null;
			if (!valuable || !valuable.spriteRenderer)
				return;
			template = valuable.spriteRenderer;
		}
		if (!camera)
			camera = MapAccess.FindCamera(map);
		if (!camera)
			return;

		current.Clear();
		bool captions = Option.Value.Value;
		foreach ((Component target, string caption) in Targets(captions))
		{
			// HashSet.Add returns false for a repeat, so each target gets a single marker per
			// refresh.
			if (!target || !current.Add(target))
				continue;
			// A dot destroyed elsewhere leaves a dead marker, which is replaced here.
			if (!markers.TryGetValue(target, out Marker marker) || !marker.Dot)
				markers[target] = marker = CreateMarker(map);

			Vector3 position = target.transform.position;
			// The floor is looked up one unit above the target. Targets on another floor than the
			// player's get half alpha, and no layer found counts as the player's floor.
			MapLayer layer = map.GetLayerParent(position.y + 1f);
			bool active = !layer || layer.layer == map.PlayerLayer;
			Color tint = TintFor(target);
			tint.a = active ? 1f : 0.5f;
			Quaternion rotation = camera.transform.rotation;
			// Subtracting the camera's forward pulls the dot 0.08 toward the camera, so it draws
			// in front of the map surface.
			marker.Dot.transform.SetPositionAndRotation(
				MapAccess.ToMapPosition(map, position) - camera.transform.forward * 0.08f,
				rotation);
			// Scale follows the orthographic size so the dot keeps a steady screen size, e.g. size
			// 10 gives 0.55, while a perspective camera gives 0.055.
			float size = camera.orthographic ? camera.orthographicSize : 1f;
			marker.Dot.transform.localScale = Vector3.one * (size * 0.055f);
			marker.Dot.color = tint;
			marker.Dot.gameObject.SetActive(true);

			if (captions && !string.IsNullOrWhiteSpace(caption))
			{
				if (!marker.Caption)
					CreateCaption(marker);
				marker.Caption.text = caption;
				marker.Caption.gameObject.SetActive(true);
				marker.Floor.CaptionTint = CaptionTint(tint);
				// Without an override the label is the tint lightened toward white, e.g. red
				// (1,0,0) at 0.48 gives (1,0.48,0.48).
				Color labelColor = marker.Floor.CaptionTint ?? Color.Lerp(
					tint,
					Color.white,
					EmphasizeCaptions ? 0.8f : 0.48f);
				labelColor.a = EmphasizeCaptions ? (active ? 1f : 0.84f) : tint.a;
				marker.Caption.color = labelColor;
				// Only emphasized captions have a backdrop to resize.
				if (marker.CaptionBackground)
					ResizeCaption(marker);
			}
			else if (marker.Caption)
			{
				marker.Caption.gameObject.SetActive(false);
			}
		}

		expired.Clear();
		foreach (KeyValuePair<Component, Marker> entry in markers)
		{
			if (!current.Contains(entry.Key))
				expired.Add(entry.Key);
		}
		foreach (Component target in expired)
		{
			// Destroying the dot's object also removes its caption and backdrop, which are its
			// children.
			if (markers[target].Dot)
				Object.Destroy(markers[target].Dot.gameObject);
			markers.Remove(target);
		}
	}

	private Marker CreateMarker(Map map)
	{
		// The object is named after the feature's Key and is parented to the map's overlay without
		// keeping world position.
		GameObject marker = new GameObject(Key)
		{
			layer = template.gameObject.layer
		};
		marker.transform.SetParent(map.OverLayerParent, false);
		SpriteRenderer dot = marker.AddComponent<SpriteRenderer>();
		dot.sprite = GetSprite();
		dot.sortingLayerID = template.sortingLayerID;
		// Dot sorts at template + 3, caption four above the dot, backdrop one below the caption.
		dot.sortingOrder = template.sortingOrder + 3;
		MapOverlayFloor floor = marker.AddComponent<MapOverlayFloor>();
		floor.Sprite = dot;
		return new Marker { Dot = dot, Floor = floor };
	}

	/// <summary>
	/// The caption is built on first use. Caption, Caption renderer and the floor component's
	/// references are set here, and the renderer list is replaced once a backdrop exists.
	/// </summary>
	private void CreateCaption(Marker marker)
	{
		GameObject label = new GameObject("Map marker label")
		{
			layer = marker.Dot.gameObject.layer
		};
		label.transform.SetParent(marker.Dot.transform, false);
		// Left-anchored and offset to the right of the dot, further when emphasized.
		label.transform.localPosition = new Vector3(
			EmphasizeCaptions ? 0.83f : 0.65f, 0f, -0.22f);
		TextMesh text = label.AddComponent<TextMesh>();
		text.anchor = TextAnchor.MiddleLeft;
		if (!captionFont)
			captionFont = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "Arial" }, 48);
		if (captionFont)
			text.font = captionFont;
		text.fontSize = 48;
		text.characterSize = 0.32f;
		text.fontStyle = EmphasizeCaptions ? FontStyle.Bold : FontStyle.Normal;
		text.richText = false;
		MeshRenderer renderer = label.GetComponent<MeshRenderer>();
		if (captionFont)
			renderer.sharedMaterial = captionFont.material;
		renderer.sortingLayerID = marker.Dot.sortingLayerID;
		renderer.sortingOrder = marker.Dot.sortingOrder + 4;
		marker.Caption = text;
		marker.Floor.Caption = text;
		marker.CaptionRenderer = renderer;
		marker.Floor.CaptionRenderers = new Renderer[] { renderer };

		if (!EmphasizeCaptions)
			return;

		GameObject backdrop = new GameObject("Map price backdrop")
		{
			layer = label.layer
		};
		backdrop.transform.SetParent(label.transform, false);
		SpriteRenderer panel = backdrop.AddComponent<SpriteRenderer>();
		if (!captionPanel)
		{
			Texture2D white = Texture2D.whiteTexture;
			// Pixels per unit equal to the texture width make the sprite one unit square, so the
			// backdrop's scale is its size.
			captionPanel = Sprite.Create(
				white,
				new Rect(0f, 0f, white.width, white.height),
				new Vector2(0.5f, 0.5f),
				white.width,
				0,
				SpriteMeshType.FullRect);
		}
		panel.sprite = captionPanel;
		panel.color = new Color(0.045f, 0.035f, 0.017f, 0.98f);
		panel.sortingLayerID = renderer.sortingLayerID;
		panel.sortingOrder = renderer.sortingOrder - 1;
		marker.CaptionBackground = panel;
		marker.Floor.CaptionRenderers = new Renderer[] { renderer, panel };
	}

	private void ResizeCaption(Marker marker)
	{
		// localBounds is in the label's own space, so it measures the text before the label's
		// scale is applied.
		Bounds bounds = marker.CaptionRenderer.localBounds;
		float height = bounds.size.y;
		// Empty text has no height; the backdrop is hidden and the division below is avoided.
		if (height < 0.001f)
		{
			marker.CaptionBackground.enabled = false;
			return;
		}
		// Sets text height to a fixed share of the view, e.g. orthographic size 10 gives 0.92;
		// with a dot scale of 0.55 and a text height of 1, the label scale becomes about 1.67.
		float screenSize = (camera.orthographic
			? 2f * camera.orthographicSize
			: 2f) * 0.046f;
		float dotScale = Mathf.Abs(marker.Dot.transform.lossyScale.y);
		marker.Caption.transform.localScale = Vector3.one
			* (screenSize / (Mathf.Max(dotScale, 0.001f) * height));
		Transform panel = marker.CaptionBackground.transform;
		panel.localPosition = new Vector3(
			bounds.center.x,
			bounds.center.y,
			0.03f);
		// The backdrop pads the text by 0.42 of its height in width and spans 1.31 times its
		// height.
		panel.localScale = new Vector3(
			bounds.size.x + height * 0.42f,
			height * 1.31f,
			1f);
		marker.CaptionBackground.enabled = true;
	}

	private Sprite GetSprite()
	{
		if (sprite)
			return sprite;
		texture = new Texture2D(48, 48, TextureFormat.RGBA32, false);
		Color32[] pixels = new Color32[48 * 48];
		// Distance from the centre is Manhattan for a diamond, otherwise Euclidean. Pixels past 23
		// stay transparent, the band past 18.5 is dark grey, and the inner area is white, so the
		// tint colours the inner area only.
		for (int y = 0; y < 48; y++)
		{
			for (int x = 0; x < 48; x++)
			{
				float dx = x - 23.5f;
				float dy = y - 23.5f;
				float distance = Diamond
					? Mathf.Abs(dx) + Mathf.Abs(dy)
					: Mathf.Sqrt(dx * dx + dy * dy);
				if (distance > 23f)
					continue;
				byte shade = distance > 18.5f ? (byte)33 : (byte)255;
				pixels[y * 48 + x] = new Color32(shade, shade, shade, 255);
			}
		}
		texture.SetPixels32(pixels);
		// Passing true discards the CPU copy of the pixels once uploaded.
		texture.Apply(false, true);
		sprite = Sprite.Create(
			texture,
			new Rect(0f, 0f, 48f, 48f),
			new Vector2(0.5f, 0.5f),
			48f);
		return sprite;
	}

	/// <summary>
	/// Destroys all dots and the shared assets, and clears cached references, so the next Tick
	/// finds the template and camera again and rebuilds everything.
	/// </summary>
	public override void Reset()
	{
		foreach (Marker marker in markers.Values)
		{
			if (!marker.Dot)
				continue;
			marker.Dot.gameObject.SetActive(false);
			Object.Destroy(marker.Dot.gameObject);
		}
		if (captionFont)
			Object.Destroy(captionFont);
		if (captionPanel)
			Object.Destroy(captionPanel);
		if (sprite)
			Object.Destroy(sprite);
		if (texture)
			Object.Destroy(texture);
		markers.Clear();
		current.Clear();
		expired.Clear();
		owner = null;
		template = null;
		sprite = null;
		texture = null;
		camera = null;
		captionFont = null;
		captionPanel = null;
		nextRefresh = 0f;
	}

	/// <summary>
	/// Per-target objects; the caption fields stay null until a caption is first shown, and
	/// CaptionBackground is set only for emphasized captions.
	/// </summary>
	private sealed class Marker
	{
		public SpriteRenderer Dot;
		public MapOverlayFloor Floor;
		public TextMesh Caption;
		public MeshRenderer CaptionRenderer;
		public SpriteRenderer CaptionBackground;
	}
}
