/*
 * Draws the names of other living players above their heads with IMGUI when they are close, in
 * front of the camera and not hidden by geometry. A Harmony postfix on the game's world-space name
 * label decides whether that label is cleared, and both paths use the same CanSee test.
 */
using BepInEx.Configuration;
using HarmonyLib;
using RepoClientTools.Core;
using RepoClientTools.Game;
using UnityEngine;
using UnityEngine.UI;

namespace RepoClientTools.Features;

internal sealed class PlayerNames : Feature
{
	internal static ConfigEntry<bool> Enabled;
	private GUIStyle style;

	public override string Category => "Utility";
	public override string Key => "AlwaysShowPlayerNames";
	public override string Label => "Show nearby player names";
	public override string JapaneseLabel => "近くのプレイヤー名を表示";

	internal static bool CanSee(Camera camera, Transform head)
	{
		if (!camera || !head)
			return false;
		Vector3 delta = head.position - camera.transform.position;
		float distance = delta.magnitude;
		// Only heads between 0.01 and 6 units away pass, and within the cone where the dot product
		// with the camera's forward is at least 0.91.
		if (distance <= 0.01f || distance > 6f)
			return false;
		if (Vector3.Dot(camera.transform.forward, delta / distance) < 0.91f)
			return false;
		int mask = LayerMask.GetMask(
			"Default",
			"PhysGrabObject",
			"PhysGrabObjectCart",
			"PhysGrabObjectHinge",
			"StaticGrabObject");
		// Any collider on these layers between the camera and the head blocks sight; trigger
		// colliders are ignored.
		return !Physics.Linecast(
			camera.transform.position,
			head.position,
			mask,
			QueryTriggerInteraction.Ignore);
	}

	public override void Draw()
	{
		PlayerAvatar local = LocalGame.Player;
		Camera camera = GameplayProjection.Camera;
		if (!LocalGame.IsAlive(local) || !camera || !GameDirector.instance)
			return;
		// The style is built on the first Draw from the current skin's label style and is then
		// reused.
		if (style == null)
		{
			style = new GUIStyle(GUI.skin.label)
			{
				alignment = TextAnchor.MiddleCenter,
				fontStyle = FontStyle.Bold,
				richText = false,
				clipping = TextClipping.Clip
			};
		}
		foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
		{
			if (player == local || !LocalGame.IsAlive(player) || !player.playerAvatarVisuals)
				continue;
			Transform head = player.playerAvatarVisuals.headLookAtTransform;
			if (!CanSee(camera, head))
				continue;
			// Anchored 0.35 units above the head, and skipped when the projected point is behind
			// the camera or off screen.
			Vector3 anchor = GameplayProjection.ToScreen(
				camera,
				head.position + Vector3.up * 0.35f);
			if (anchor.z <= 0f || anchor.x < 0f || anchor.x > Screen.width ||
				anchor.y < 0f || anchor.y > Screen.height)
				continue;
			string text = LocalGame.Name(player);
			if (string.IsNullOrWhiteSpace(text))
				continue;
			// GUI y runs downward, so the screen y is flipped. The 250-wide box is centred on the
			// anchor and sits just above it.
			Rect rect = new Rect(anchor.x - 125f, Screen.height - anchor.y - 22f, 250f, 22f);
			style.normal.textColor = Color.black;
			// A black copy offset by one pixel is drawn first as a shadow under the white text.
			GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
			style.normal.textColor = Color.white;
			GUI.Label(rect, text, style);
		}
	}

	[HarmonyPatch(typeof(WorldSpaceUIPlayerName), "Update")]
	private static class VanillaName
	{
		/// <summary>
		/// Reads the label's private playerAvatar field.
		/// </summary>
		private static readonly AccessTools.FieldRef<WorldSpaceUIPlayerName, PlayerAvatar> Avatar =
			AccessTools.FieldRefAccess<WorldSpaceUIPlayerName, PlayerAvatar>("playerAvatar");

		private static void Postfix(WorldSpaceUIPlayerName __instance)
		{
			PlayerAvatar avatar = Avatar(__instance);
			if (!avatar || !avatar.playerAvatarVisuals || !__instance.text)
				return;
			// With Enabled on, the game's label is always cleared; otherwise it stays visible only
			// while CanSee passes.
			bool always = PlayerNames.Enabled?.Value == true;
			if (!always && PlayerNames.CanSee(GameplayProjection.Camera, avatar.playerAvatarVisuals.headLookAtTransform))
				return;
			__instance.text.color = Color.clear;
		}
	}
}
