// Stand-in for the game: items, purchases, grabbing, carts, death pits and valuables.
#pragma warning disable CS0414 // fields the plugin reads by name
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;

public class Item : ScriptableObject
{
    public string itemName;
    public LocalizedString itemNameLocalized;
    public SemiFunc.itemType itemType;

    // Host: an item asset; its name is the key of the purchase records.
    public static Item Create(string name, SemiFunc.itemType type)
    {
        var item = CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemType = type;
        return item;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new();
    public Dictionary<string, int> itemsPurchased = new();
    public Dictionary<string, int> itemsPurchasedTotal = new();
    private void Awake() => instance = this;

    // A consumed item leaves the purchase record.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemRemove(string instanceName)
    {
        foreach (var item in FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (item && item.item && item.InstanceName == instanceName && itemsPurchased.TryGetValue(item.item.name, out int count))
            {
                itemsPurchased[item.item.name] = Mathf.Max(0, count - 1);
                return;
            }
    }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    private void Awake() => instance = this;

    // A new run: purchases are forgotten and the items leave the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetAllItems()
    {
        if (StatsManager.instance) { StatsManager.instance.itemsPurchased.Clear(); StatsManager.instance.itemsPurchasedTotal.Clear(); }
        foreach (var item in FindObjectsByType<ItemAttributes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            if (item) Destroy(item.gameObject);
    }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    private string instanceName;
    private bool shopItem;
    private static int spawned;

    internal string InstanceName => instanceName;

    // Host: an item in the world with the parts its type has; bought (counted in StatsManager) unless a shop display.
    public static ItemAttributes Spawn(Item item, Vector3 position, bool bought)
    {
        var body = new GameObject(item.name);
        body.transform.position = position;
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhysGrabObjectImpactDetector>();
        body.AddComponent<ItemEquippable>();
        switch (item.itemType)
        {
            case SemiFunc.itemType.healthPack: body.AddComponent<ItemHealthPack>(); break;
            case SemiFunc.itemType.upgrade: case SemiFunc.itemType.upgrade_plus: body.AddComponent<ItemUpgrade>(); break;
            case SemiFunc.itemType.grenade: body.AddComponent<ItemGrenade>(); break;
            case SemiFunc.itemType.mine: body.AddComponent<ItemMine>(); break;
            case SemiFunc.itemType.orb: body.AddComponent<ItemOrb>(); break;
            case SemiFunc.itemType.cart: case SemiFunc.itemType.pocket_cart: body.AddComponent<PhysGrabCart>(); break;
            default: body.AddComponent<ItemBattery>(); break;
        }
        var attributes = body.AddComponent<ItemAttributes>();
        attributes.item = item;
        attributes.instanceName = $"{item.name}/{++spawned}";
        attributes.shopItem = !bought;
        var stats = StatsManager.instance;
        if (bought && stats)
        {
            stats.itemDictionary[item.name] = item;
            stats.itemsPurchased[item.name] = stats.itemsPurchased.GetValueOrDefault(item.name) + 1;
            stats.itemsPurchasedTotal[item.name] = stats.itemsPurchasedTotal.GetValueOrDefault(item.name) + 1;
        }
        return attributes;
    }

    // Host: use the item as its kind does: a health pack heals, an upgrade applies, a grenade goes off, a mine is spent.
    public void Use()
    {
        if (TryGetComponent(out ItemHealthPack pack)) pack.UsedRPC();
        else if (TryGetComponent(out ItemUpgrade upgrade)) upgrade.PlayerUpgrade();
        else if (TryGetComponent(out ItemGrenade grenade)) grenade.TickEndRPC(new PhotonMessageInfo());
        else if (GetComponent<ItemMine>())
        {
            if (StatsManager.instance) StatsManager.instance.ItemRemove(instanceName);
            Destroy(gameObject);
        }
    }
}

public class ItemEquippable : MonoBehaviour
{
    private PlayerAvatar owner;
    // Host: put the item in a player's inventory (null takes it out).
    public void Equip(PlayerAvatar player) => owner = player;
    public bool IsEquipped() => owner;
    public PlayerAvatar GetOwnerPlayerAvatar() => owner;
}

public class ItemHealthPack : MonoBehaviour
{
    private bool used;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UsedRPC()
    {
        if (used) return;
        used = true;
        if (StatsManager.instance) StatsManager.instance.ItemRemove(GetComponent<ItemAttributes>().InstanceName);
    }
}

public class ItemUpgrade : MonoBehaviour
{
    private bool upgradeDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade() => upgradeDone = true;
}

public class ItemGrenade : MonoBehaviour
{
    // The fuse ends: the grenade goes off and is spent.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TickEndRPC(PhotonMessageInfo _info)
    {
        if (StatsManager.instance) StatsManager.instance.ItemRemove(GetComponent<ItemAttributes>().InstanceName);
        Destroy(gameObject);
    }
}

public class ItemMine : MonoBehaviour { }
public class ItemReviveItem : MonoBehaviour { }
public class ItemOrb : MonoBehaviour { }

public class ItemBattery : MonoBehaviour
{
    public int batteryBars = 6;
    public float batteryLife = 100f;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public Vector3 centerPoint => transform.position;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private PhysGrabObject physGrabObject;
    private void Awake() => physGrabObject = GetComponent<PhysGrabObject>();

    // The object breaks (or falls into a pit) and leaves the world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(PhotonMessageInfo _info) => Destroy(gameObject);
}

public class PhysGrabCart : MonoBehaviour { }

// The local player's grabber: scrolling while holding moves the held object 0.2 per notch, within the min and max.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public float pullerDistance = 2f;
    public float minDistanceFromPlayer = 1f;
    public float maxDistanceFromPlayer = 3f;
    public PhysGrabObject held;

    private void Awake() => instance = this;

    // Host: grab (or, with null, let go).
    public void Grab(PhysGrabObject target)
    {
        if (held) held.playerGrabbing.Remove(this);
        held = target;
        if (held) held.playerGrabbing.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!held) return;
        float scroll = SemiFunc.InputScrollY();
        if (scroll != 0f)
            pullerDistance = Mathf.Clamp(pullerDistance + 0.2f * Mathf.Sign(scroll), minDistanceFromPlayer, maxDistanceFromPlayer);
        Transform body = playerAvatar ? playerAvatar.transform : transform;
        held.transform.position = body.position + Vector3.up + body.forward * pullerDistance;
    }
}

// Hurts what touches it; a death pit destroys the objects that fall in.
public class HurtCollider : MonoBehaviour
{
    public bool deathPit;
    private Collider Collider;

    private void Awake() => Collider = GetComponent<Collider>();

    private void Update()
    {
        if (!deathPit || !Collider || !Collider.enabled) return;
        foreach (var body in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            if (body && Collider.bounds.Contains(body.centerPoint) && body.TryGetComponent(out PhysGrabObjectImpactDetector impact))
                impact.DestroyObjectRPC(new PhotonMessageInfo());
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
    private void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    private float dollarValueCurrent;

    // Host: a valuable worth this much, listed by the ValuableDirector.
    public static ValuableObject Spawn(string name, float value, Vector3 position)
    {
        var body = new GameObject(name);
        body.transform.position = position;
        body.AddComponent<PhysGrabObject>();
        body.AddComponent<PhysGrabObjectImpactDetector>();
        var valuable = body.AddComponent<ValuableObject>();
        valuable.dollarValueCurrent = value;
        if (ValuableDirector.instance) ValuableDirector.instance.valuableList.Add(valuable);
        return valuable;
    }
}
