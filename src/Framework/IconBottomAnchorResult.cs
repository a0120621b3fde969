/*
 * Holds the values only; LocalYOffset and NeedsOffset are its only derived members, and
 * IconAnchorPolicy reads DownwardShift and NeedsOffset to produce scaled offsets.
 */
using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Immutable scale and local-space correction for one anchored icon,
    /// keeping the legacy canvas height and visible bottom beside the current
    /// ones.
    /// </summary>
    public readonly struct IconBottomAnchorResult
    {
        public IconBottomAnchorResult(
            float contentScale,
            float canvasWorldWidth,
            float canvasWorldHeight,
            float legacyCanvasWorldHeight,
            float visibleBottom,
            float legacyVisibleBottom,
            float visibleTop,
            float downwardShift,
            float horizontalCentreOffset)
        {
            ContentScale = contentScale;
            CanvasWorldWidth = canvasWorldWidth;
            CanvasWorldHeight = canvasWorldHeight;
            LegacyCanvasWorldHeight = legacyCanvasWorldHeight;
            VisibleBottom = visibleBottom;
            LegacyVisibleBottom = legacyVisibleBottom;
            VisibleTop = visibleTop;
            DownwardShift = downwardShift;
            HorizontalCentreOffset = horizontalCentreOffset;
        }

        public float ContentScale { get; }

        public float CanvasWorldWidth { get; }

        public float CanvasWorldHeight { get; }

        public float LegacyCanvasWorldHeight { get; }

        public float VisibleBottom { get; }

        public float LegacyVisibleBottom { get; }

        public float VisibleTop { get; }

        public float DownwardShift { get; }

        /// <summary>
        /// Plain negation without scale: a shift of 0.25 gives -0.25, whereas
        /// IconAnchorPolicy.TryGetOffsets multiplies the shift by a Y scale.
        /// </summary>
        public float LocalYOffset => -DownwardShift;

        public float HorizontalCentreOffset { get; }

        /// <summary>
        /// Uses the absolute value, so a shift beyond the epsilon in either direction needs an
        /// offset, and one within it counts as none.
        /// </summary>
        public bool NeedsOffset => MathF.Abs(DownwardShift) > IconBottomAnchor.OffsetEpsilon;
    }
}
