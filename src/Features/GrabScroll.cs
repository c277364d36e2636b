/*
 * Binds a grab scroll sensitivity to the config and shows it as one slider in this feature's
 * settings, with the value exposed through Sensitivity.
 */
using BepInEx.Configuration;
using RepoClientTools.Core;

namespace RepoClientTools.Features;

internal sealed class GrabScroll : Feature
{
    private readonly ConfigEntry<float> sensitivity;
    public override string Category => "Utility";
    public override string Key => "GrabScroll";
    public override string Label => "Grab scroll sensitivity";
    public override string JapaneseLabel => "掴み中のスクロール感度";
    public override string? SettingsHint => "Higher sensitivity moves the item farther per notch.";
    public override string? JapaneseSettingsHint => "上げるとホイール1目盛りでより遠くへ移動";
    public override System.Collections.Generic.IReadOnlyList<FeatureSlider> Sliders { get; }
    public float Sensitivity => sensitivity.Value;

    public GrabScroll(ConfigFile config)
    {
        // Defaults to 3, and the config range is 0.25 to 10.
        sensitivity = config.Bind("GrabScroll", "Sensitivity", 3f,
            new ConfigDescription("Scroll sensitivity in both directions.", new AcceptableValueRange<float>(.25f, 10f)));
        // The slider bounds match the config range, and a value of 3 is shown as "3.00×".
        Sliders = new[] { new FeatureSlider("Sensitivity", "感度", sensitivity, .25f, 10f,
            value => $"{value:0.00}×") };
    }
}
