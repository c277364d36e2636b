/*
 * Tracks the items bought during the current run and reports where each one is. Harmony patches on
 * upgrade use, health pack use, stat removal, grenade end and object destruction call Record,
 * which appends to a run history keyed by instance id and forces the next Read to rebuild. Read
 * caches its sorted rows for 0.3 s. A rebuild first scans live item objects, then adds history
 * rows for items no longer live, then pads with unknown rows up to the purchase counts, and
 * finally adds one charging-station row for crystals. The ResetAllItems patch clears all run
 * state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Game;

static class PurchasedItems
{
    /// <summary>
    /// Crystals get no per-instance rows, only the single quantity row at the end of Read.
    /// </summary>
    private const string CrystalKey = "Item Power Crystal";
    /// <summary>
    /// Unscaled time after which Read rebuilds. Setting it to 0 forces the next call to rebuild.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Language of the cached rows. Asking for the other language forces a rebuild even before
    /// nextScan.
    /// </summary>
    private static bool lastJapanese;

    [HarmonyPatch(typeof(ItemUpgrade), "PlayerUpgrade")]
    private static class UpgradeUsed
    {
        /// <summary>
        /// Runs after PlayerUpgrade and records the item only if the private upgradeDone flag is
        /// now set.
        /// </summary>
        static void Postfix(ItemUpgrade __instance)
        {
            if (UpgradeDone(__instance)) Record(__instance.GetComponent<ItemAttributes>(), "used");
        }
    }

    [HarmonyPatch(typeof(ItemHealthPack), "UsedRPC")]
    private static class HealthUsed
    {
        static void Postfix(ItemHealthPack __instance)
        {
            if (Used(__instance)) Record(__instance.GetComponent<ItemAttributes>(), "used");
        }
    }

    [HarmonyPatch(typeof(StatsManager), "ItemRemove")]
    private static class ConsumableRemoved
    {
        /// <summary>
        /// Prefix, so the item lookup by instance name happens before StatsManager.ItemRemove runs.
        /// Only a matching health pack, grenade, mine or revive item is recorded. A match of any
        /// other type is passed over, and the search goes on.
        /// </summary>
        static void Prefix(string instanceName)
        {
            if (string.IsNullOrEmpty(instanceName)) return;
            foreach (var item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (!item || InstanceName(item) != instanceName) continue;
                if (item.GetComponent<ItemHealthPack>() || item.GetComponent<ItemGrenade>()
                    || item.GetComponent<ItemMine>() || item.GetComponent<ItemReviveItem>())
                {
                    Record(item, "used");
                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(ItemGrenade), "TickEndRPC")]
    private static class GrenadeUsed
    {
        /// <summary>
        /// A grenade that ends while equipped in an inventory is ignored. Otherwise it is recorded
        /// only when the RPC passes the master-only check.
        /// </summary>
        static void Postfix(ItemGrenade __instance, Photon.Pun.PhotonMessageInfo _info)
        {
            var item = __instance.GetComponent<ItemAttributes>();
            if (item && !InInventory(item) && SemiFunc.MasterOnlyRPC(_info)) Record(item, "used");
        }
    }

    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObjectRPC")]
    private static class Destroyed
    {
        /// <summary>
        /// Records a tracked item as "pit" when it is destroyed with its grab centre inside a death
        /// pit. If the grab object is null, the item is null, Tracked fails, and grab.centerPoint
        /// is never read.
        /// </summary>
        static void Prefix(PhysGrabObjectImpactDetector __instance, Photon.Pun.PhotonMessageInfo _info)
        {
            if (!SemiFunc.MasterOnlyRPC(_info)) return;
            var grab = GrabObject(__instance);
            var item = grab ? grab.GetComponent<ItemAttributes>() : null;
            if (Tracked(item) && InsidePit(grab.centerPoint, FindPits()))
                Record(item, "pit");
        }
    }

    [HarmonyPatch(typeof(ItemManager), "ResetAllItems")]
    private static class RunReset
    {
        /// <summary>
        /// counts is not cleared here because Read clears it on every rebuild.
        /// </summary>
        static void Postfix()
        {
            rows.Clear();
            history.Clear();
            recorded.Clear();
            nextScan = 0f;
        }
    }

    /// <summary>
    /// A missing stats manager, an unknown key or a null entry all fall back to Items. For example,
    /// gun_shotgun maps to Weapons and upgrade_plus maps to Upgrades.
    /// </summary>
    public static Category CategoryOf(string key)
    {
        var stats = StatsManager.instance;
        if (!stats || !stats.itemDictionary.TryGetValue(key, out var entry) || !entry) return Category.Items;
        return entry.itemType switch
        {
            SemiFunc.itemType.gun_pistol or SemiFunc.itemType.gun_shotgun or SemiFunc.itemType.gun_assaultRifle
                or SemiFunc.itemType.gun_rifle or SemiFunc.itemType.gun_launcher => Category.Weapons,
            SemiFunc.itemType.upgrade or SemiFunc.itemType.upgrade_plus => Category.Upgrades,
            _ => Category.Items
        };
    }

    /// <summary>
    /// Upgrades and health packs vanish from the list once used, and their purchase counters are
    /// discounted in AddMissing.
    /// </summary>
    private static bool HideAfterUse(Item item) =>
        item && item.itemType is SemiFunc.itemType.upgrade or SemiFunc.itemType.upgrade_plus or SemiFunc.itemType.healthPack;

    /// <summary>
    /// An item counts as consumed if the history holds a "used" entry for this instance, or if its
    /// live health-pack or upgrade flag is set. The item must not be null.
    /// </summary>
    public static bool IsConsumed(ItemAttributes item)
    {
        if (history.Exists(entry => entry.SourceId == item.GetInstanceID() && entry.Status == "used")) return true;
        var health = item.GetComponent<ItemHealthPack>();
        var upgrade = item.GetComponent<ItemUpgrade>();
        return health && Used(health) || upgrade && UpgradeDone(upgrade);
    }

    public static bool InInventory(ItemAttributes item)
    {
        var equippable = item.GetComponent<ItemEquippable>();
        return equippable && equippable.IsEquipped();
    }

    /// <summary>
    /// Returns the shared rows list itself, so a caller holding it sees it change on the next
    /// rebuild.
    /// </summary>
    public static IReadOnlyList<Row> Read(bool japanese)
    {
        if (japanese == lastJapanese && Time.unscaledTime < nextScan) return rows;
        lastJapanese = japanese;
        nextScan = Time.unscaledTime + 0.3f;
        rows.Clear();
        counts.Clear();
        var stats = StatsManager.instance;
        // With no stats manager the list stays empty until nextScan passes, because nextScan was
        // already advanced.
        if (!stats) return rows;
        var pits = FindPits();

        foreach (var item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Recorded instances are skipped here because the history loop below represents them.
            if (!Tracked(item) || recorded.Contains(item.GetInstanceID())) continue;
            string key = item.item.name;
            // Only items whose key appears in either purchase dictionary are listed.
            if (key == CrystalKey || (!stats.itemsPurchasedTotal.ContainsKey(key) && !stats.itemsPurchased.ContainsKey(key))) continue;
            var equippable = item.GetComponent<ItemEquippable>();
            var health = item.GetComponent<ItemHealthPack>();
            PlayerAvatar owner = null;
            if (IsConsumed(item)) continue;
            State state;
            // Location is chosen in priority order: equipped gives Inventory with the equipping
            // owner, an inactive object gives Unknown, a position inside a pit gives Pit, the
            // first valid grabber gives Held, and otherwise Ground.
            if (equippable && equippable.IsEquipped()) { owner = equippable.GetOwnerPlayerAvatar(); state = State.Inventory; }
            else if (!item.gameObject.activeInHierarchy) state = State.Unknown;
            else if (InsidePit(item.transform.position, pits)) state = State.Pit;
            else
            {
                var grab = item.GetComponent<PhysGrabObject>();
                if (grab) foreach (var grabber in grab.playerGrabbing) if (grabber && grabber.playerAvatar) { owner = grabber.playerAvatar; break; }
                state = owner ? State.Held : State.Ground;
            }

            var battery = item.GetComponent<ItemBattery>();
            // Consumed items were skipped above, so state is never Used here and a health pack
            // always gets the unused text.
            string detail = health ? HealthStatus(state == State.Used, japanese) : "";
            // Battery bars are clamped to 1–12 and the filled count rounds up. For example, life
            // 45 with 6 bars gives 0.45 × 6 = 2.7, shown as 3.
            Add(new Row
            {
                Key = key,
                Name = Name(item.item, key),
                Owner = owner ? LocalGame.Name(owner) : null,
                Status = Label(state, japanese),
                Detail = detail,
                BatteryBars = battery ? Mathf.Clamp(battery.batteryBars, 1, 12) : 0,
                BatteryFilled = battery ? Mathf.CeilToInt(Mathf.Clamp01(battery.batteryLife / 100f) * Mathf.Clamp(battery.batteryBars, 1, 12)) : 0
            });
        }

        // Keep the current run's consumable record when a server object disappears.
        foreach (var old in history)
        {
            if (old.Key == CrystalKey
                || !stats.itemsPurchasedTotal.ContainsKey(old.Key) && !stats.itemsPurchased.ContainsKey(old.Key)) continue;
            // The larger of the two purchase counters caps how many rows a key may have.
            int purchased = Mathf.Max(stats.itemsPurchasedTotal.GetValueOrDefault(old.Key), stats.itemsPurchased.GetValueOrDefault(old.Key));
            // For example, if 2 were purchased and the live scan already added 2 rows, this
            // history entry is dropped.
            if (counts.GetValueOrDefault(old.Key) >= purchased) continue;
            // A history entry that is not "used" came from a pit destruction, so it is shown as
            // Pit.
            bool used = old.Status == "used";
            stats.itemDictionary.TryGetValue(old.Key, out var entry);
            // Used upgrades and health packs are omitted entirely rather than shown as Used.
            if (used && HideAfterUse(entry)) continue;
            Add(new Row { Key = old.Key, Name = old.Name, Status = Label(used ? State.Used : State.Pit, japanese), Detail = used ? HealthStatus(true, japanese) : old.Detail,
                BatteryBars = old.BatteryBars, BatteryFilled = old.BatteryFilled });
        }

        // Preserve remaining purchase counts when a precise instance scan is unavailable.
        foreach (var order in stats.itemsPurchasedTotal) AddMissing(stats, order.Key, order.Value, japanese);

        // AddMissing only adds rows beyond what counts already holds. For example, with totals 3
        // and 1 and one live row, the first pass adds 2 unknown rows and the second pass adds
        // none.
        foreach (var order in stats.itemsPurchased) AddMissing(stats, order.Key, order.Value, japanese);

        // Crystals are counted from itemsPurchased only and shown as one row with a Quantity.
        int crystal = stats.itemsPurchased.GetValueOrDefault(CrystalKey);
        if (crystal > 0)
        {
            stats.itemDictionary.TryGetValue(CrystalKey, out var entry);
            Add(new Row { Key = CrystalKey, Name = Name(entry, CrystalKey), Quantity = crystal,
                Status = japanese ? "充電ステーション" : "Charging station" });
        }
        // The sort is case-insensitive under the current culture, so the order can differ between
        // locales.
        rows.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        return rows;
    }

    /// <summary>
    /// Pads a key with Unknown rows from its current row count up to total.
    /// </summary>
    private static void AddMissing(StatsManager stats, string key, int total, bool japanese)
    {
        stats.itemDictionary.TryGetValue(key, out var entry);
        if (key == CrystalKey) return;
        // For these types, total becomes min(itemsPurchased, max(0, bought − used)). For example,
        // totals 3 and 1 with one used give min(1, 2) = 1.
        if (HideAfterUse(entry)) // Stats keep these counters after the item leaves play.
        {
            int used = history.FindAll(entry => entry.Key == key && entry.Status == "used").Count;
            int bought = Mathf.Max(stats.itemsPurchasedTotal.GetValueOrDefault(key), stats.itemsPurchased.GetValueOrDefault(key));
            total = Mathf.Min(stats.itemsPurchased.GetValueOrDefault(key), Mathf.Max(0, bought - used));
        }
        for (int index = counts.GetValueOrDefault(key); index < total; index++)
            Add(new Row { Key = key, Name = Name(entry, key), Status = Label(State.Unknown, japanese) });
    }

    /// <summary>
    /// Every row goes through Add so that counts stays equal to the rows per key for the later
    /// passes.
    /// </summary>
    private static void Add(Row row)
    {
        rows.Add(row);
        counts[row.Key] = counts.GetValueOrDefault(row.Key) + 1;
    }

    /// <summary>
    /// A tracked item has an Item asset, is not a shop display item, and has a non-empty instance
    /// name.
    /// </summary>
    private static bool Tracked(ItemAttributes item) =>
        item && item.item && !ShopItem(item) && !string.IsNullOrEmpty(InstanceName(item));

    /// <summary>
    /// Uses the localized name when it is non-blank, otherwise itemName. A null item falls back to
    /// the key.
    /// </summary>
    private static string Name(Item item, string key)
    {
        if (!item) return key;
        string localized = item.itemNameLocalized
            ? item.itemNameLocalized.GetLocalizedString() : null;
        return string.IsNullOrWhiteSpace(localized) ? item.itemName : localized;
    }

    private static HurtCollider[] FindPits()
    {
        // This overload leaves out inactive objects, so disabled pits are never checked.
        return UnityEngine.Object.FindObjectsByType<HurtCollider>(FindObjectsSortMode.None);
    }

    /// <summary>
    /// The bounds test is a cheap box pre-filter. Collider.ClosestPoint returns the point itself
    /// when the point is inside, so a squared distance under 0.0001 (0.01 units) counts as inside.
    /// </summary>
    private static bool InsidePit(Vector3 position, HurtCollider[] colliders)
    {
        foreach (var pit in colliders)
        {
            if (!pit || !pit.deathPit) continue;
            var shape = HurtShape(pit);
            if (!shape || !shape.enabled || !shape.bounds.Contains(position)) continue;
            if ((shape.ClosestPoint(position) - position).sqrMagnitude < 0.0001f) return true;
        }
        return false;
    }

    private static string Label(State state, bool japanese) => state switch
    {
        State.Ground => japanese ? "マップ上" : "On map",
        State.Inventory => japanese ? "インベントリ" : "Inventory",
        State.Held => japanese ? "掴んでいる" : "Carrying",
        State.Pit => japanese ? "奈落" : "Pit",
        State.Used => japanese ? "使用済み" : "Used",
        _ => japanese ? "所在不明" : "Unknown"
    };

    private static string HealthStatus(bool used, bool japanese) =>
        used ? Label(State.Used, japanese) : japanese ? "未使用" : "Unused";

    /// <summary>
    /// Only "used" may bypass Tracked. Because HashSet.Add returns false for an id already present,
    /// each instance is recorded once per run. Zeroing nextScan makes the next Read rebuild.
    /// </summary>
    private static void Record(ItemAttributes item, string status)
    {
        if (!item || !item.item || ShopItem(item) || !StatsManager.instance
            || status != "used" && !Tracked(item) || !recorded.Add(item.GetInstanceID())) return;
        var battery = item.GetComponent<ItemBattery>();
        history.Add(new Row { SourceId = item.GetInstanceID(), Key = item.item.name, Name = Name(item.item, item.item.name), Status = status,
            BatteryBars = battery ? Mathf.Clamp(battery.batteryBars, 1, 12) : 0,
            BatteryFilled = battery ? Mathf.CeilToInt(Mathf.Clamp01(battery.batteryLife / 100f) * Mathf.Clamp(battery.batteryBars, 1, 12)) : 0 });
        nextScan = 0f;
    }

    /// <summary>
    /// SourceId is set only on history rows. Quantity stays 1 except on the crystal row.
    /// </summary>
    internal sealed class Row
    {
        public string Key, Name, Owner, Status, Detail;
        public int SourceId, BatteryBars, BatteryFilled;
        public int Quantity = 1;
    }

    /// <summary>
    /// Harmony field references read private game fields by name.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemAttributes, string> InstanceName = AccessTools.FieldRefAccess<ItemAttributes, string>("instanceName");
    private static readonly AccessTools.FieldRef<ItemAttributes, bool> ShopItem = AccessTools.FieldRefAccess<ItemAttributes, bool>("shopItem");
    private static readonly AccessTools.FieldRef<ItemHealthPack, bool> Used = AccessTools.FieldRefAccess<ItemHealthPack, bool>("used");
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, PhysGrabObject> GrabObject = AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, PhysGrabObject>("physGrabObject");
    private static readonly AccessTools.FieldRef<HurtCollider, UnityEngine.Collider> HurtShape = AccessTools.FieldRefAccess<HurtCollider, UnityEngine.Collider>("Collider");
    private static readonly AccessTools.FieldRef<ItemUpgrade, bool> UpgradeDone = AccessTools.FieldRefAccess<ItemUpgrade, bool>("upgradeDone");
    /// <summary>
    /// history holds this run's recorded events; rows is the cached output of Read.
    /// </summary>
    private static readonly List<Row> history = new(), rows = new();
    private static readonly HashSet<int> recorded = new();
    /// <summary>
    /// Rows per key built during the current Read.
    /// </summary>
    private static readonly Dictionary<string, int> counts = new();
    internal enum Category { Weapons, Items, Upgrades }

    private enum State { Ground, Inventory, Held, Pit, Used, Unknown }
}
