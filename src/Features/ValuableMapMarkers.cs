using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoClientTools.Features;

// Valuables still in the level. Prices are the current value, shown as emphasized captions.
internal sealed class ValuableMapMarkers : MapMarkers
{
    private static readonly AccessTools.FieldRef<ValuableObject, float> DollarValue =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    public static readonly Color MarkerColor = new(1f, .62f, .16f);
    public override string Key => "ValuableMapMarkers";
    public override string Label => "Show valuables (orange)";
    public override string JapaneseLabel => "貴重品を表示（オレンジ）";
    protected override Color Tint => MarkerColor;
    protected override bool Diamond => false;
    protected override bool EmphasizeCaptions => true;

    /// <summary>
    /// Prices are off by default and stored under ShowValuablePrices.
    /// </summary>
    public ValuableMapMarkers(ConfigFile config) : base(config, "ShowValuablePrices", "Show prices", "価格を表示", false) { }

    protected override System.Collections.Generic.IEnumerable<(Component target, string? caption)> Targets(bool captions)
    {
        var director = ValuableDirector.instance;
        if (!director || director.valuableList == null) yield break;
        foreach (var valuable in director.valuableList)
            // Invariant culture keeps the thousands separator a comma: $1,234.
            if (valuable && valuable.gameObject.activeInHierarchy)
                yield return (valuable, captions ? "$" + DollarValue(valuable).ToString("N0", CultureInfo.InvariantCulture) : null);
    }
}
