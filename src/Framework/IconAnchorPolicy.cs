/*
 * Decides whether an icon's bottom-anchor correction may be written and, if so, turns the anchor's
 * downward shift into local and world Y offsets. Classify gates on the prerequisites and the draw
 * mode, TryGetOffsets does the scaling with finite-value checks, and TryGetAnchorWrite chains the
 * two; the Describe methods give text labels for the mode and kind.
 */
namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Pure per-icon anchoring policy with no Unity dependency: classifies
    /// whether an icon can be bottom-anchored and turns an anchor result into
    /// local and world Y offsets.
    /// </summary>
    public static class IconAnchorPolicy
    {
        /// <summary>
        /// Integer draw-mode codes as callers pass them; DescribeDrawMode names these three and
        /// shows any other value as Unknown(n).
        /// </summary>
        public const int SimpleDrawMode = 0;
        public const int SlicedDrawMode = 1;
        public const int TiledDrawMode = 2;

        public static IconAnchorKind Classify(
            bool hasRenderer,
            bool hasCustomSprite,
            bool hasMeasuredAnchor,
            int drawMode)
        {
            if (!hasRenderer || !hasCustomSprite || !hasMeasuredAnchor)
            {
                return IconAnchorKind.None;
            }

            // Any mode other than Simple, Tiled and unknown codes included, is classified as
            // SlicedUnsupported.
            return drawMode == SimpleDrawMode
                ? IconAnchorKind.Simple
                : IconAnchorKind.SlicedUnsupported;
        }

        public static bool TryGetOffsets(
            in IconBottomAnchorResult anchor,
            float localScaleY,
            float lossyScaleY,
            out float localYOffset,
            out float worldYOffset)
        {
            localYOffset = 0.0f;
            worldYOffset = 0.0f;
            // Both outputs stay zero whenever this returns false, so callers can apply them either
            // way.
            if (!anchor.NeedsOffset)
            {
                return false;
            }

            if (!float.IsFinite(localScaleY) || localScaleY <= 0.0f)
            {
                return false;
            }

            if (!float.IsFinite(lossyScaleY) || lossyScaleY <= 0.0f)
            {
                return false;
            }

            // The shift is negated and scaled twice: DownwardShift 0.2 with local scale 1.5 and
            // lossy scale 0.5 gives -0.3 locally and -0.1 in world space.
            float localOffset = -anchor.DownwardShift * localScaleY;
            float worldOffset = -anchor.DownwardShift * lossyScaleY;
            // Catches a product that overflowed to infinity or a shift that is NaN.
            if (!float.IsFinite(localOffset) || !float.IsFinite(worldOffset))
            {
                return false;
            }

            localYOffset = localOffset;
            worldYOffset = worldOffset;
            return true;
        }

        public static bool TryGetAnchorWrite(
            in IconBottomAnchorResult anchor,
            bool hasCustomSprite,
            bool hasMeasuredAnchor,
            int drawMode,
            float localScaleY,
            float lossyScaleY,
            out IconAnchorKind kind,
            out float localYOffset,
            out float worldYOffset)
        {
            // Renderer presence is passed as true, so only the sprite, the measured anchor and the
            // draw mode decide; kind is set even when no offsets are returned.
            kind = Classify(true, hasCustomSprite, hasMeasuredAnchor, drawMode);
            localYOffset = 0.0f;
            worldYOffset = 0.0f;
            // Short-circuits, so offsets are computed only for Simple icons.
            return kind == IconAnchorKind.Simple
                && TryGetOffsets(
                       in anchor,
                       localScaleY,
                       lossyScaleY,
                       out localYOffset,
                       out worldYOffset);
        }

        public static string DescribeDrawMode(int drawMode)
        {
            switch (drawMode)
            {
                case SimpleDrawMode:
                    return "Simple";
                case SlicedDrawMode:
                    return "Sliced";
                case TiledDrawMode:
                    return "Tiled";
                default:
                    return "Unknown(" + drawMode.ToString() + ")";
            }
        }

        public static string DescribeAnchor(IconAnchorKind kind)
        {
            switch (kind)
            {
                case IconAnchorKind.Simple:
                    return "simple";
                case IconAnchorKind.SlicedUnsupported:
                    return "sliced-unsupported";
                default:
                    return "none";
            }
        }
    }
}
