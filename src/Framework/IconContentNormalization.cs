/*
 * Turns the alpha bounding box measured from an icon PNG into a world content scale, so icons with
 * different amounts of visible content fill about the same footprint. ResolveContentScale runs the
 * supplied measurer at AlphaThreshold and maps its status to an outcome. For a measured box it
 * calls TryGetContentScale, which divides the box by the canvas's longer edge and clamps the ratio
 * to the reference fractions. Every path that is unmeasured or rejected reports
 * CanvasOnlyContentScale. SanitizeContentScale and TryGetVisibleWorldSize apply the same range and
 * the IconSpriteGeometry sizing to scales that arrive later.
 */
using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Result of measuring an icon's visible content and deriving its scale.
    /// </summary>
    public readonly struct IconContentScaleOutcome
    {
        /// <summary>
        /// FailureType carries text only when the measurer is absent or throws, and Bounds stays
        /// default except for a Measured result.
        /// </summary>
        public IconContentScaleOutcome(
            float contentScale,
            IconContentScaleResolution resolution,
            string failureType,
            IconAlphaVisibleBounds bounds = default)
        {
            ContentScale = contentScale;
            Resolution = resolution;
            FailureType = failureType;
            Bounds = bounds;
        }

        public float ContentScale { get; }
        public IconContentScaleResolution Resolution { get; }
        public string FailureType { get; }
        public IconAlphaVisibleBounds Bounds { get; }
    }

    /// <summary>
    /// Pure measured-content to world-scale normalization.
    /// </summary>
    public static class IconContentNormalization
    {
        /// <summary>
        /// The reference footprint is a 224 by 176 visible box inside a 256-pixel canvas. It is
        /// stored as fractions so that canvases of any size can be compared against it.
        /// </summary>
        public const float ReferenceCanvasEdge = 256f;
        public const float ReferenceVisibleWidth = 224f;
        public const float ReferenceVisibleHeight = 176f;
        public const float ReferenceWidthFraction =
            ReferenceVisibleWidth / ReferenceCanvasEdge;
        public const float ReferenceHeightFraction =
            ReferenceVisibleHeight / ReferenceCanvasEdge;
        /// <summary>
        /// Every computed or sanitized scale lands in this range, and 1.0 is the neutral value used
        /// whenever nothing can be measured.
        /// </summary>
        public const float MaximumContentScale = 1.2727273f;
        public const float MinimumContentScale = 0.6875f;
        public const float CanvasOnlyContentScale = 1.0f;
        /// <summary>
        /// Minimum alpha counted as visible.
        /// </summary>
        public const byte AlphaThreshold = 128;

        public static bool TryGetContentScale(int canvasWidth, int canvasHeight,
            IconAlphaVisibleBounds bounds, out float contentScale)
        {
            // The out value is set to 1 before any check, so a false return still leaves a usable
            // neutral scale.
            contentScale = CanvasOnlyContentScale;
            if (!IconSpriteGeometry.IsUsableCanvas(canvasWidth, canvasHeight))
                return false;
            if (bounds.IsEmpty || bounds.CanvasWidth != canvasWidth
                || bounds.CanvasHeight != canvasHeight)
                return false;

            // Both axes are divided by the longer canvas edge, matching IconSpriteGeometry, where
            // that edge spans the reference world extent. On a 512x256 canvas, a box 256 pixels
            // tall gives 0.5, not 1.
            float maximumEdge = Math.Max(canvasWidth, canvasHeight);
            float contentWidth = bounds.Width / maximumEdge;
            float contentHeight = bounds.Height / maximumEdge;
            if (!float.IsFinite(contentWidth) || !float.IsFinite(contentHeight)
                || contentWidth <= 0f || contentHeight <= 0f)
                return false;

            // The tighter axis decides the scale, so the content fits the
            // reference footprint.
            float requiredScale = Math.Min(
                ReferenceWidthFraction / contentWidth,
                ReferenceHeightFraction / contentHeight);
            if (!float.IsFinite(requiredScale) || requiredScale <= 0f)
                return false;

            // Example: a 128x96 box on a 256 canvas gives 0.875/0.5 = 1.75 and 0.6875/0.375 ≈
            // 1.83, so 1.75 is chosen and then clamped down to MaximumContentScale. A full 256x256
            // box gives min(0.875, 0.6875) = 0.6875, which equals MinimumContentScale.
            contentScale = Math.Clamp(
                requiredScale,
                MinimumContentScale,
                MaximumContentScale);
            return true;
        }

        /// <summary>
        /// A consuming boundary for live config values. Invalid numbers are not
        /// allowed to poison a live renderer.
        /// </summary>
        public static float SanitizeContentScale(float contentScale)
        {
            // NaN, infinities, zero and negative values become 1 rather than being clamped to the
            // minimum. A finite positive value such as 3 is clamped to MaximumContentScale.
            return float.IsFinite(contentScale) && contentScale > 0f
                ? Math.Clamp(
                    contentScale,
                    MinimumContentScale,
                    MaximumContentScale)
                : CanvasOnlyContentScale;
        }

        /// <summary>
        /// Measured content footprint after the content scale has been applied.
        /// </summary>
        public static bool TryGetVisibleWorldSize(int canvasWidth, int canvasHeight,
            IconAlphaVisibleBounds bounds, float contentScale,
            out float visibleWidth, out float visibleHeight)
        {
            visibleWidth = visibleHeight = 0f;
            if (bounds.IsEmpty || canvasWidth <= 0 || canvasHeight <= 0)
                return false;
            if (!IconSpriteGeometry.TryGetWorldSize(
                canvasWidth,
                canvasHeight,
                contentScale,
                out float worldWidth,
                out float worldHeight))
                return false;

            // The visible footprint is the scaled sprite size times the share of the canvas that
            // the box covers. At scale 1 a 256x256 canvas is 4x4 world units, so a 224x176 box
            // gives 3.5 by 2.75.
            visibleWidth = worldWidth * bounds.Width / canvasWidth;
            visibleHeight = worldHeight * bounds.Height / canvasHeight;
            return float.IsFinite(visibleWidth) && float.IsFinite(visibleHeight)
                && visibleWidth > 0f && visibleHeight > 0f;
        }

        public static IconContentScaleOutcome ResolveContentScale(
            int canvasWidth,
            int canvasHeight,
            byte[] png,
            IconVisibleBoundsMeasurer measure)
        {
            // A missing measurer is reported as a measurement failure rather than thrown, and the
            // scale stays at 1.
            if (measure is null)
            {
                return new IconContentScaleOutcome(
                    CanvasOnlyContentScale,
                    IconContentScaleResolution.MeasurementFailed,
                    "no measurer");
            }

            IconAlphaVisibleBounds bounds = default;
            IconAlphaContentStatus status;
            // Exceptions from the measurer are caught and reported with the exception's full type
            // name as the failure text. If the full name is null, the short name is used instead.
            try
            {
                status = measure(png, AlphaThreshold, out bounds);
            }
            catch (Exception ex)
            {
                return new IconContentScaleOutcome(
                    CanvasOnlyContentScale,
                    IconContentScaleResolution.MeasurementFailed,
                    ex.GetType().FullName ?? ex.GetType().Name);
            }

            switch (status)
            {
                case IconAlphaContentStatus.Measured:
                {
                    // A measured box that fails TryGetContentScale, for example one taken from a
                    // different canvas size, is reported as CanvasMismatch, and its bounds are
                    // dropped.
                    return TryGetContentScale(
                        canvasWidth,
                        canvasHeight,
                        bounds,
                        out float scale)
                        ? new IconContentScaleOutcome(
                            scale,
                            IconContentScaleResolution.Measured,
                            null,
                            bounds)
                        : new IconContentScaleOutcome(
                            CanvasOnlyContentScale,
                            IconContentScaleResolution.CanvasMismatch,
                            null);
                }
                case IconAlphaContentStatus.NoVisiblePixels:
                    return new IconContentScaleOutcome(
                        CanvasOnlyContentScale,
                        IconContentScaleResolution.NoVisiblePixels,
                        null);
                case IconAlphaContentStatus.Unsupported:
                    return new IconContentScaleOutcome(
                        CanvasOnlyContentScale,
                        IconContentScaleResolution.Unsupported,
                        null);
                // Any status other than the three handled ones is treated as damaged input.
                default:
                    return new IconContentScaleOutcome(
                        CanvasOnlyContentScale,
                        IconContentScaleResolution.Damaged,
                        null);
            }
        }
    }
}
