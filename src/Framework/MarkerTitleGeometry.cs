namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Pure arithmetic for the title's holder-compensated geometry. The parent
/// compensation is applied relative to the holder baseline it belongs to.
/// </summary>
public static class MarkerTitleGeometry
{
    /// <summary>The default holder baseline.</summary>
    public const float DefaultHolderBaseline = 0.4f;

    /// <summary>The holder baseline of security doors.</summary>
    public const float SecurityDoorHolderBaseline = 0.275f;

    /// <summary>
    /// The parent compensation factor, isolated to the baseline: returns 1 (identity)
    /// for a non-positive or non-finite holder scale or baseline.
    /// </summary>
    public static float CompensationFactor(float holderScale, float holderBaseline)
    {
        // Unusable inputs give the identity factor, so the title keeps its base local scale and
        // position.
        if (!float.IsFinite(holderScale) || holderScale <= 0f ||
            !float.IsFinite(holderBaseline) || holderBaseline <= 0f)
            return 1f;
        // For example, holderScale 0.8 with baseline 0.4 gives 0.5. WorldScale is then holderScale
        // * base * baseline / holderScale = base * 0.4, independent of the holder. With identity
        // it is holderScale * base.
        return holderBaseline / holderScale;
    }

    /// <summary>The parent one level out: baseLocalScale * factor.</summary>
    public static float CompensatedScale(float baseLocalScale, float factor) =>
        baseLocalScale * factor;

    /// <summary>The parent offset one level out: baseLocalPosition * factor.</summary>
    public static float CompensatedPosition(float baseLocalPosition, float factor) =>
        baseLocalPosition * factor;

    /// <summary>The measured chain world scale: holderScale * applied localScale.</summary>
    public static float WorldScale(float baseLocalScale, float holderScale, float holderBaseline) =>
        holderScale * CompensatedScale(baseLocalScale, CompensationFactor(holderScale, holderBaseline));

    /// <summary>The measured chain offset: holderScale * applied localPosition.</summary>
    public static float WorldOffset(float baseLocalPosition, float holderScale, float holderBaseline) =>
        holderScale * CompensatedPosition(baseLocalPosition, CompensationFactor(holderScale, holderBaseline));
}
