namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Pure local-space geometry for placing an icon beneath a native marker.
    /// The anchor is computed at the requested content scale and compared with
    /// the marker's base (content scale 1) profile.
    /// </summary>
    public static class IconBottomAnchor
    {
        public const float LegacyContentScale = 1.0f;
        public const float CentredPivot = 0.5f;
        public const float OffsetEpsilon = 0.0001f;

        /// <summary>
        /// Computes the local offsets that place the visible bottom of the icon
        /// content at the same position as at the base profile, plus the
        /// horizontal offset of the visible content centre.
        /// </summary>
        public static bool TryGetAnchor(
            int canvasWidth,
            int canvasHeight,
            IconAlphaVisibleBounds bounds,
            float contentScale,
            out IconBottomAnchorResult anchor)
        {
            // Every rejected input leaves the default result, so callers must check the return
            // value and not read the out value.
            anchor = default;
            if (!IconSpriteGeometry.IsUsableCanvas(canvasWidth, canvasHeight))
                return false;
            if (bounds.IsEmpty
                || bounds.CanvasWidth != canvasWidth
                || bounds.CanvasHeight != canvasHeight)
                return false;
            // This method rejects an invalid scale. TryGetVisibleBottom instead lets the sprite
            // geometry replace an invalid scale with 1.
            if (!float.IsFinite(contentScale) || contentScale <= 0f)
                return false;
            if (!IconSpriteGeometry.TryGetWorldSize(
                canvasWidth,
                canvasHeight,
                contentScale,
                out float scaledWidth,
                out float scaledHeight))
                return false;
            // The height at content scale 1 is the base profile that the scaled icon is compared
            // against.
            if (!IconSpriteGeometry.TryGetWorldSize(
                canvasWidth,
                canvasHeight,
                LegacyContentScale,
                out _,
                out float baseHeight))
                return false;

            float visibleTopFraction = (float)bounds.MinY / canvasHeight;
            // MaxY is an inclusive pixel row, hence the +1. On a 256-pixel canvas, MaxY 223 gives
            // 224 / 256 = 0.875.
            float visibleBottomFraction = (float)(bounds.MaxY + 1) / canvasHeight;
            float visibleTop = scaledHeight * (CentredPivot - visibleTopFraction);
            float visibleBottom = scaledHeight * (CentredPivot - visibleBottomFraction);
            // Example: 256x256 canvas, MaxY 223, scale 1.25. Then scaledHeight is 5 and baseHeight
            // is 4, so visibleBottom = 5 * (0.5 - 0.875) = -1.875 and legacyVisibleBottom =
            // 4 * (0.5 - 0.875) = -1.5.
            float legacyVisibleBottom = baseHeight * (CentredPivot - visibleBottomFraction);

            // MaxX is inclusive too. MinX 16 and MaxX 239 on a 256-pixel canvas give a centre of
            // 0.5, so there is no lateral offset.
            float horizontalCenter =
                (bounds.MinX + bounds.MaxX + 1) * 0.5f / canvasWidth;
            float lateralOffset =
                scaledWidth * (horizontalCenter - CentredPivot);

            // In the example above the shift is -1.875 - (-1.5) = -0.375, the extra drop of the
            // visible bottom caused by scaling.
            float downwardShift = visibleBottom - legacyVisibleBottom;
            if (!float.IsFinite(downwardShift)
                || !float.IsFinite(visibleTop)
                || !float.IsFinite(lateralOffset))
                return false;

            anchor = new IconBottomAnchorResult(
                contentScale,
                scaledWidth,
                scaledHeight,
                baseHeight,
                visibleBottom,
                legacyVisibleBottom,
                visibleTop,
                downwardShift,
                lateralOffset);
            return true;
        }

        /// <summary>
        /// Convenience for callers that need the resolved translation only. An
        /// absent or rejected bounds result has no measured offset.
        /// </summary>
        public static float LocalYOffset(
            int canvasWidth,
            int canvasHeight,
            IconAlphaVisibleBounds bounds,
            float contentScale)
        {
            // Rejected input yields 0, meaning no translation at all.
            return TryGetAnchor(
                canvasWidth,
                canvasHeight,
                bounds,
                contentScale,
                out IconBottomAnchorResult anchor)
                ? anchor.LocalYOffset
                : 0f;
        }

        /// <summary>
        /// Local Y of the content's visible lower edge at the given content scale.
        /// </summary>
        public static bool TryGetVisibleBottom(
            int canvasWidth,
            int canvasHeight,
            IconAlphaVisibleBounds bounds,
            float contentScale,
            out float visibleBottom)
        {
            visibleBottom = 0f;
            if (bounds.IsEmpty
                || bounds.CanvasWidth != canvasWidth
                || bounds.CanvasHeight != canvasHeight)
                return false;
            // The canvas limits are checked inside TryGetWorldSize. An invalid scale is treated as
            // 1 there rather than rejected.
            if (!IconSpriteGeometry.TryGetWorldSize(
                canvasWidth,
                canvasHeight,
                contentScale,
                out _,
                out float scaledHeight))
                return false;

            float visibleBottomFraction = (float)(bounds.MaxY + 1) / canvasHeight;
            visibleBottom = scaledHeight * (CentredPivot - visibleBottomFraction);
            return float.IsFinite(visibleBottom);
        }
    }
}
