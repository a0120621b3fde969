namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Distance-to-scale curve for billboard icons, plus a near-field factor that stops icons growing
/// once closer than the cap distance.
/// </summary>
public static class NearFieldIconScale
{
    public const float MinimumCurveScale = 0.05f;
    public const float MaximumCurveScale = 1f;

    public static bool TryGetUsableCurve(float curveMaxDistance, float minimumScale, out float clampedMinimumScale)
    {
        clampedMinimumScale = 0f;
        // A non-finite or non-positive maximum distance or minimum scale makes the curve unusable,
        // and callers then return 1.
        if (!float.IsFinite(curveMaxDistance) || curveMaxDistance <= 0f) return false;
        if (!float.IsFinite(minimumScale) || minimumScale <= 0f) return false;

        clampedMinimumScale = Math.Clamp(minimumScale, MinimumCurveScale, MaximumCurveScale);
        return true;
    }

    public static float Curve(float distance, float curveMaxDistance, float minimumScale)
    {
        if (!TryGetUsableCurve(curveMaxDistance, minimumScale, out var clampedMinimumScale))
            return 1f;
        if (!float.IsFinite(distance)) return 1f;

        // For example, curveMax 20 and minimum 0.2: distance 5 gives 0.25, so 0.75. Distance 18
        // gives 0.1, which is floored to 0.2. Negative distances act as 0.
        var normalized = Math.Min(Math.Max(distance, 0f) / curveMaxDistance, 1f);
        return Math.Clamp(
            Math.Max(1f - normalized, clampedMinimumScale),
            MinimumCurveScale,
            MaximumCurveScale);
    }

    public const float CapDistance = 2f;

    /// <summary>
    /// Scale factor applied to the billboard for a given camera distance.
    /// Below <see cref="CapDistance"/> it returns the ratio of the curve at the
    /// cap distance to the curve at the given distance, holding the icon at its
    /// cap-distance scale; at the cap and beyond it is 1, deferring to the
    /// billboard curve. The factor is clamped to 0..1.
    /// </summary>
    public static float Factor(float distance, float curveMaxDistance, float minimumScale)
    {
        return Factor(distance, curveMaxDistance, minimumScale, CapDistance);
    }

    /// <summary>The corrective factor over a configurable cap distance.</summary>
    public static float Factor(float distance, float curveMaxDistance, float minimumScale, float capDistance)
    {
        if (!TryGetUsableCurve(curveMaxDistance, minimumScale, out var clampedMinimumScale))
            return 1f;
        if (!float.IsFinite(capDistance) || capDistance < 0f || !float.IsFinite(distance)) return 1f;

        // The uncorrected scale at the cap distance is the target the near-field
        // multiplication must reproduce.
        if (distance >= capDistance) return 1f;
        // Passing the already clamped minimum is harmless because clamping again changes nothing.
        var atCap = Curve(capDistance, curveMaxDistance, clampedMinimumScale);
        var atDistance = Curve(distance, curveMaxDistance, clampedMinimumScale);
        if (atDistance <= 0f || !float.IsFinite(atDistance)) return 1f;
        // For example, curveMax 20, minimum 0.2, cap 2: atCap is 0.9. At distance 1, atDistance is
        // 0.95 and the factor is about 0.947, so the product stays 0.9.
        var factor = atCap / atDistance;
        if (!float.IsFinite(factor)) return 1f;

        return Math.Clamp(factor, 0f, 1f);
    }
}
