/*
 * Maps a canvas size and a content scale to pixels per unit and world size, which is the fixed
 * sprite geometry that the anchor and normalization code build on. The longer canvas edge always
 * spans ReferenceWorldExtent times the content scale in world units. Both axes share one
 * pixels-per-unit value, so the aspect ratio is kept.
 */
using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Stable sprite geometry that does not depend on the replaceable PNG pixels.
    /// </summary>
    public static class IconSpriteGeometry
    {
        /// <summary>
        /// World extent of the canvas's longer edge at content scale 1.
        /// </summary>
        public const float ReferenceWorldExtent = 4f;
        public const int MaximumCanvasEdge = 16384;

        public static bool TryGetPixelsPerUnit(int width, int height, out float pixelsPerUnit)
        {
            return TryGetPixelsPerUnit(width, height, IconContentNormalization.CanvasOnlyContentScale, out pixelsPerUnit);
        }

        public static bool TryGetPixelsPerUnit(
            int width,
            int height,
            float contentScale,
            out float pixelsPerUnit)
        {
            pixelsPerUnit = 0f;
            if (!IsUsableCanvas(width, height))
                return false;

            // A non-finite or non-positive scale falls back to 1 here rather than failing. Callers
            // that must reject such scales have to check them first, as TryGetAnchor does.
            float normalizedContentScale = float.IsFinite(contentScale)
                && contentScale > 0f
                ? contentScale
                : IconContentNormalization.CanvasOnlyContentScale;
            // Example: a 256x128 canvas at scale 1.25 gives 256 / 5 = 51.2 pixels per unit, so
            // TryGetWorldSize returns 5 by 2.5.
            float computed = Math.Max(width, height)
                / (ReferenceWorldExtent * normalizedContentScale);
            if (!float.IsFinite(computed) || computed <= 0f)
                return false;
            pixelsPerUnit = computed;
            return true;
        }

        public static bool TryGetWorldSize(int width, int height,
            out float worldWidth, out float worldHeight)
        {
            return TryGetWorldSize(width, height,
                IconContentNormalization.CanvasOnlyContentScale,
                out worldWidth,
                out worldHeight);
        }

        public static bool TryGetWorldSize(int width, int height, float contentScale,
            out float worldWidth, out float worldHeight)
        {
            worldWidth = worldHeight = 0f;
            if (!TryGetPixelsPerUnit(width, height, contentScale, out float pixelsPerUnit))
                return false;

            worldWidth = width / pixelsPerUnit;
            worldHeight = height / pixelsPerUnit;
            return float.IsFinite(worldWidth)
                && float.IsFinite(worldHeight)
                && worldWidth > 0f && worldHeight > 0f;
        }

        /// <summary>
        /// Both edges must lie in 1..MaximumCanvasEdge, so zero, negative or oversized canvases are
        /// rejected before any division.
        /// </summary>
        public static bool IsUsableCanvas(int width, int height)
        {
            return width > 0 && height > 0
                && width <= MaximumCanvasEdge
                && height <= MaximumCanvasEdge;
        }
    }
}
