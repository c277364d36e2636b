// Stand-in for the game: cosmetics the local player owns and wears, and what each avatar wears.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CosmeticAsset : ScriptableObject
{
    // Host: a cosmetic piece called name.
    public static CosmeticAsset Create(string name)
    {
        var asset = CreateInstance<CosmeticAsset>();
        asset.name = name;
        return asset;
    }
}

// A worn piece on an avatar.
public class Cosmetic : MonoBehaviour
{
    private CosmeticAsset cosmeticAsset;
    internal CosmeticAsset Asset { get => cosmeticAsset; set => cosmeticAsset = value; }
}

// The local player's saved cosmetics: the pieces owned, the pieces worn and the colour of each slot.
public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new();
    // Six slot colours; only their count is read.
    public List<Color> colors = Enumerable.Repeat(Color.white, 6).ToList();
    public int saves;
    private List<int> cosmeticUnlocks = new();
    private List<int> cosmeticEquipped = new();
    private int[] colorsEquipped = new int[3];

    private void Awake() => instance = this;

    // Host: own the piece at this index of cosmeticAssets, and optionally wear it.
    public void Unlock(int index, bool wear = false)
    {
        if (!cosmeticUnlocks.Contains(index)) cosmeticUnlocks.Add(index);
        if (wear && !cosmeticEquipped.Contains(index)) cosmeticEquipped.Add(index);
    }

    public void CosmeticColorSet(int _slot, int _color) => colorsEquipped[_slot] = _color;

    // Dresses the local avatar in the equipped pieces and colours.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CosmeticPlayerUpdateLocal(bool _synced, bool _preview)
    {
        var local = SemiFunc.PlayerAvatarLocal();
        if (local && local.Cosmetics) local.Cosmetics.Wear(cosmeticEquipped, colorsEquipped);
    }

    public void Save() => saves++;
}

public class PlayerCosmetics : MonoBehaviour
{
    private List<int> cosmeticEquippedRaw = new();
    private List<Cosmetic> cosmeticEquipped = new();
    private int[] colorsEquipped = new int[3];

    // Host (and MetaManager for the local player): wear these cosmeticAssets indices and slot colours.
    public void Wear(List<int> items, int[] colors)
    {
        var assets = MetaManager.instance ? MetaManager.instance.cosmeticAssets : new List<CosmeticAsset>();
        cosmeticEquippedRaw = new List<int>(items);
        colorsEquipped = (int[])colors.Clone();
        foreach (var piece in cosmeticEquipped)
            if (piece) Destroy(piece.gameObject);
        cosmeticEquipped.Clear();
        foreach (int index in items)
        {
            if (index < 0 || index >= assets.Count) continue;
            var piece = new GameObject("Cosmetic " + assets[index].name);
            piece.transform.SetParent(transform, false);
            var cosmetic = piece.AddComponent<Cosmetic>();
            cosmetic.Asset = assets[index];
            cosmeticEquipped.Add(cosmetic);
        }
        Console.WriteLine($"cosmetics {name}: [{string.Join(", ", cosmeticEquipped.Select(piece => piece.Asset.name))}] colours [{string.Join(", ", colorsEquipped)}]");
    }
}
