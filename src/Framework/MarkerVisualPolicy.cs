namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Pure policy for the held design multipliers for opacity and icon size.
/// Opacity multiplies the holder's clamped 0..1 authored full alpha. Icon
/// sizing multiplies the measured unified normal-icon baseline of 0.4.
/// </summary>
public static class MarkerVisualPolicy
{
    public const float DefaultOpacityMultiplier = 0.8f;
    public const float MinimumOpacityMultiplier = 0f;
    public const float MaximumOpacityMultiplier = 1f;

    public const float DefaultIconScaleMultiplier = 0.85f;
    public const float MinimumIconScaleMultiplier = 0.25f;
    public const float MaximumIconScaleMultiplier = 2f;

    /// <summary>
    /// Defensive fallback used when the holder's authored alpha is not a
    /// finite number.
    /// </summary>
    public const float BaselineNormalAlpha = 0.9f;

    /// <summary>Measured shared authored mesh scale of normal 2D icons.</summary>
    public const float UnifiedIconScaleBaseline = 0.4f;

    /// <summary>
    /// Each field is published on its own. Configure does not update the pair as a unit.
    /// </summary>
    private static volatile float _opacityMultiplier = DefaultOpacityMultiplier;
    private static volatile float _iconScaleMultiplier = DefaultIconScaleMultiplier;

    public static float OpacityMultiplier => _opacityMultiplier;
    public static float IconScaleMultiplier => _iconScaleMultiplier;

    public static void Configure(float opacityMultiplier, float iconScaleMultiplier)
    {
        _opacityMultiplier = SanitizeOpacityMultiplier(opacityMultiplier);
        _iconScaleMultiplier = SanitizeIconScaleMultiplier(iconScaleMultiplier);
    }

    public static void ResetToDefaults() =>
        Configure(DefaultOpacityMultiplier, DefaultIconScaleMultiplier);

    public static float SanitizeOpacityMultiplier(float value)
    {
        // Math.Clamp passes NaN through, so non-finite input falls back to the default rather than
        // a bound.
        if (!float.IsFinite(value)) return DefaultOpacityMultiplier;
        return Math.Clamp(value, MinimumOpacityMultiplier, MaximumOpacityMultiplier);
    }

    public static float SanitizeIconScaleMultiplier(float value)
    {
        if (!float.IsFinite(value)) return DefaultIconScaleMultiplier;
        // For example, 5 clamps to 2 and 0.1 to 0.25, so the applied icon scale stays within
        // 0.1..0.8.
        return Math.Clamp(value, MinimumIconScaleMultiplier, MaximumIconScaleMultiplier);
    }

    /// <summary>
    /// Opacity is applied from the holder's measured clamped 0..1 authored
    /// alpha. The resulting alpha is clamped to 0..1.
    /// </summary>
    public static float ApplyOpacity(float baselineAlpha, float multiplier)
    {
        // For example, authored alpha 0.9 with the default 0.8 gives 0.72. Alpha 1.5 clamps to 1
        // and gives 0.8.
        float safeBaselineAlpha = float.IsFinite(baselineAlpha)
            ? Math.Clamp(baselineAlpha, 0f, 1f)
            : BaselineNormalAlpha;
        float safeMultiplier = SanitizeOpacityMultiplier(multiplier);
        return Math.Clamp(safeBaselineAlpha * safeMultiplier, 0f, 1f);
    }

    /// <summary>
    /// The default gives 0.4 * 0.85 = 0.34.
    /// </summary>
    public static float ApplyIconScale(float multiplier) =>
        UnifiedIconScaleBaseline * SanitizeIconScaleMultiplier(multiplier);

    public static float CurrentOpacity(float baselineAlpha) =>
        ApplyOpacity(baselineAlpha, _opacityMultiplier);

    public static float CurrentIconScale() =>
        ApplyIconScale(_iconScaleMultiplier);
}
