/*
 * Copies another player's cosmetics and colours into the local profile's saved loadout, keeping
 * only cosmetics the local profile has unlocked, and can later put back the loadout saved before
 * the first copy. QueueCopy and QueueRestore only set requests, which Update carries out. A
 * pending restore is handled alone in its Update call. The originals are captured only when no
 * preview is active, so repeated copies still restore to the pre-preview loadout. The preview
 * stops being Active once MetaManager.instance changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace RepoClientTools.Game;

// Reversible local preview using MetaManager's equip and restore paths.
internal sealed class SkinPreview
{
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Unlocks
        = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticUnlocks");
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Equipped
        = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticEquipped");
    private static readonly AccessTools.FieldRef<MetaManager, int[]> OutfitColors
        = AccessTools.FieldRefAccess<MetaManager, int[]>("colorsEquipped");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerCosmetics> PlayerAppearance
        = AccessTools.FieldRefAccess<PlayerAvatar, PlayerCosmetics>("playerCosmetics");
    private static readonly AccessTools.FieldRef<PlayerCosmetics, List<int>> SourceLoadout
        = AccessTools.FieldRefAccess<PlayerCosmetics, List<int>>("cosmeticEquippedRaw");
    private static readonly AccessTools.FieldRef<PlayerCosmetics, List<Cosmetic>> Visible
        = AccessTools.FieldRefAccess<PlayerCosmetics, List<Cosmetic>>("cosmeticEquipped");
    private static readonly AccessTools.FieldRef<Cosmetic, CosmeticAsset> Asset
        = AccessTools.FieldRefAccess<Cosmetic, CosmeticAsset>("cosmeticAsset");
    private static readonly AccessTools.FieldRef<PlayerCosmetics, int[]> Colors
        = AccessTools.FieldRefAccess<PlayerCosmetics, int[]>("colorsEquipped");

    private MetaManager originalOwner;
    private List<int> originalItems;
    private int[] originalColors;
    public string Result { get; private set; }
    /// <summary>
    /// Ties the preview to the MetaManager that was current when the originals were saved.
    /// </summary>
    public bool Active => originalOwner && originalOwner == MetaManager.instance;

    private static PlayerCosmetics Appearance(PlayerAvatar avatar) => avatar ? PlayerAppearance(avatar) : null;

    /// <summary>
    /// Rejects out-of-range indices, including the −1 IndexOf gives for an unknown asset, null
    /// assets, and anything not unlocked.
    /// </summary>
    private static bool IsOwned(MetaManager meta, int index) =>
        index >= 0 && index < meta.cosmeticAssets.Count && meta.cosmeticAssets[index]
        && Unlocks(meta).Contains(index);

    /// <summary>
    /// Prefers the source's raw equipped index list. If that list is null or empty, it maps the
    /// visible cosmetics back to asset indices.
    /// </summary>
    private static IEnumerable<int> SourceItems(MetaManager meta, PlayerCosmetics source)
    {
        var loadout = SourceLoadout(source);
        if (loadout is { Count: > 0 })
        {
            foreach (var index in loadout) yield return index;
            yield break;
        }
        foreach (var cosmetic in Visible(source))
            if (cosmetic) yield return meta.cosmeticAssets.IndexOf(Asset(cosmetic));
    }

    /// <summary>
    /// Also requires both colour arrays to be non-empty, and succeeds only if at least one source
    /// cosmetic is owned.
    /// </summary>
    public static bool CanCopy(PlayerAvatar local, PlayerAvatar other)
    {
        var meta = MetaManager.instance;
        var source = Appearance(other);
        if (!LocalGame.IsAlive(local) || !Appearance(local) || !meta || !source
            || OutfitColors(meta) is not { Length: > 0 } || Colors(source) is not { Length: > 0 }) return false;
        foreach (int index in SourceItems(meta, source))
            if (IsOwned(meta, index)) return true;
        return false;
    }

    public void QueueCopy(PlayerAvatar local, PlayerAvatar other) { pendingLocal = local; pendingSource = other; }
    public void QueueRestore() => pendingRestore = true;
    /// <summary>
    /// A restore returns early, so a queued copy waits for a later Update unless Restore's Reset
    /// clears it.
    /// </summary>
    public void Update()
    { if (pendingRestore) { pendingRestore = false; if (Active) Restore(); return; }
        var local = pendingLocal; var other = pendingSource; pendingLocal = null; pendingSource = null; if (other) Copy(local, other); }
    private PlayerAvatar pendingLocal, pendingSource;
    private bool pendingRestore;

    /// <summary>
    /// Result stays "unavailable" when the check fails. Duplicate indices are copied once.
    /// </summary>
    private void Copy(PlayerAvatar local, PlayerAvatar other)
    {
        Result = "unavailable";
        if (!CanCopy(local, other)) return;
        var meta = MetaManager.instance;
        if (!Active)
        {
            originalOwner = meta;
            originalItems = new List<int>(Equipped(meta));
            originalColors = (int[])OutfitColors(meta).Clone();
        }

        var source = Appearance(other);
        int[] sourceColors = Colors(source);
        var equipped = Equipped(meta);
        var copied = new List<int>();
        foreach (int index in SourceItems(meta, source))
            if (IsOwned(meta, index) && !copied.Contains(index)) copied.Add(index);
        equipped.Clear();
        equipped.AddRange(copied);
        var outfitColors = OutfitColors(meta);
        for (int slot = 0; slot < outfitColors.Length; slot++)
        {
            // Slots the source lacks, and colour indices outside meta.colors, become 0. For
            // example, 4 local slots with 3 source colours set slot 3 to 0.
            int color = slot < sourceColors.Length ? sourceColors[slot] : 0;
            meta.CosmeticColorSet(slot, color >= 0 && color < meta.colors.Count ? color : 0);
        }
        meta.CosmeticPlayerUpdateLocal(true, false);
        meta.Save();
        Result = "copied";
    }

    /// <summary>
    /// Original items the profile no longer owns are dropped, and colours are copied only up to the
    /// shorter array.
    /// </summary>
    private void Restore()
    {
        var meta = originalOwner;
        var equipped = Equipped(meta);
        equipped.Clear();
        equipped.AddRange(originalItems.FindAll(index => IsOwned(meta, index)));
        int[] outfitColors = OutfitColors(meta);
        Array.Copy(originalColors, outfitColors, Math.Min(originalColors.Length, outfitColors.Length));
        meta.CosmeticPlayerUpdateLocal(true, false);
        meta.Save();
        Reset();
    }

    /// <summary>
    /// Clears the pending requests, the saved originals and Result, which ends the preview without
    /// changing the loadout.
    /// </summary>
    public void Reset()
    {
        pendingLocal = null; pendingSource = null; pendingRestore = false;
        originalOwner = null; originalItems = null; originalColors = null;
        Result = null;
    }
}
