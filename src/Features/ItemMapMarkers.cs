/*
 * Supplies MapMarkers with white diamond markers for loot item entities and carts, and recolours
 * them per target: purple for orbs and blue for carts. Targets rescans both object types at most
 * every 0.8 s and serves cached arrays in between. It skips items held in inventory or consumed,
 * and skips carts already covered by an item entity. Reset drops the caches so the next pass
 * rescans.
 */
using BepInEx.Configuration;
using RepoClientTools.Game;
using UnityEngine;

namespace RepoClientTools.Features;

// Carryable loot entity actors and physical carts. A rarely scanned cache
// avoids synchronous FindObjects calls in every HUD pass. Orbs are purple.
internal sealed class ItemMapMarkers : MapMarkers
{
    public static readonly Color CartColor = new(.25f, .6f, 1f);
    public static readonly Color OrbColor = new(.75f, .22f, 1f);
    private ItemAttributes[]? items;
    private PhysGrabCart[]? carts;
    private float nextScan;

    /// <summary>
    /// Captions default on when either Map/ShowWeaponNames or Map/ShowUtilityItemNames is set in
    /// the config.
    /// </summary>
    public ItemMapMarkers(ConfigFile config) : base(config,
        "ShowItemNames", "Show item names", "アイテム名を表示",
        config.Bind("Map", "ShowWeaponNames", false).Value ||
        config.Bind("Map", "ShowUtilityItemNames", false).Value) { }

    public override string Key => "ItemsMapMarkers";
    public override string Label => "Show items";
    public override string JapaneseLabel => "アイテムを表示";
    protected override Color Tint => Color.white;
    protected override bool Diamond => true;
    protected override bool EmphasizeCaptions => true;
    /// <summary>
    /// Targets yields only carts and item entities. Items are tinted by type: orbs purple, carts
    /// blue, the rest white.
    /// </summary>
    protected override Color TintFor(Component target) => target switch
    {
        PhysGrabCart => CartColor,
        _ when target is ItemAttributes item &&
            (item.item.itemType == SemiFunc.itemType.orb ||
             item.TryGetComponent<ItemOrb>(out _)) => OrbColor,
        _ when target is ItemAttributes standard &&
            (standard.item.itemType == SemiFunc.itemType.cart ||
             standard.item.itemType == SemiFunc.itemType.pocket_cart) => CartColor,
        _ => Color.white
    };

    protected override Color? CaptionTint(Color markerTint)
        => markerTint.r == OrbColor.r && markerTint.g == OrbColor.g && markerTint.b == OrbColor.b
            ? new Color(.79f, .4f, 1f) : null;

    protected override System.Collections.Generic.IEnumerable<(Component target, string? caption)> Targets(bool captions)
    {
        // A null cache, as left by Reset, forces an immediate scan whatever nextScan says.
        if (items == null || Time.unscaledTime >= nextScan)
        {
            items = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
            carts = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            nextScan = Time.unscaledTime + .8f;
        }
        foreach (var item in items)
        {
            // Cached entries can be destroyed between scans; the Unity truthiness checks skip
            // them.
            if (item && item.isActiveAndEnabled && item.item && !PurchasedItems.InInventory(item) && !PurchasedItems.IsConsumed(item))
            {
                var value = item.item;
                string? label = null;
                if (captions)
                {
                    // Captions fall back from the localized name to itemName, then to the object
                    // name.
                    label = value.itemNameLocalized == null ? null : value.itemNameLocalized.GetLocalizedString();
                    if (string.IsNullOrWhiteSpace(label))
                        label = string.IsNullOrWhiteSpace(value.itemName) ? value.name : value.itemName;
                }
                yield return (item, label);
            }
        }
        // Carts already listed through an active item entity are skipped here.
        foreach (var cart in carts!)
        {
            if (cart && cart.isActiveAndEnabled)
            {
                // Searches the cart's own object and its parents for an item entity.
                var actor = cart.GetComponentInParent<ItemAttributes>();
                if (actor && PurchasedItems.InInventory(actor)) continue;
                // Such a cart was already yielded as an item in the loop above.
                if (actor && actor.isActiveAndEnabled && actor.item) continue;
                yield return (cart, captions ? "Cart" : null);
            }
        }
    }

    public override void Reset()
    {
        base.Reset();
        // nextScan is left as is, because the null arrays already force a rescan.
        items = null;
        carts = null;
    }
}
