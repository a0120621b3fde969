/*
 * Finds the visible area of a PNG icon: MeasureVisibleBounds walks the chunk list, collects the
 * header fields and the IDAT payload, inflates it with zlib and undoes each row's filter before
 * testing every pixel's alpha against a threshold. Rows are rebuilt into two reused buffers that
 * swap roles, so each row is unfiltered against the one decoded just before it. The result is a
 * status plus an IconAlphaVisibleBounds, which is meaningful only for Measured and
 * NoVisiblePixels. Greyscale and RGB images without a tRNS chunk skip decoding and report the
 * whole canvas.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Bounds of the visible pixels (alpha at or above a threshold) within a
    /// PNG canvas; empty when no pixel is visible.
    /// </summary>
    public readonly struct IconAlphaVisibleBounds
    {
        public IconAlphaVisibleBounds(
            int canvasWidth,
            int canvasHeight,
            int minX,
            int minY,
            int maxX,
            int maxY)
        {
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public int CanvasWidth { get; }

        public int CanvasHeight { get; }

        public int MinX { get; }

        public int MinY { get; }

        public int MaxX { get; }

        public int MaxY { get; }

        /// <summary>
        /// Bounds are inclusive, so one is added: MinX 3 and MaxX 7 give a width of 5.
        /// </summary>
        public int Width => IsEmpty ? 0 : MaxX - MinX + 1;

        public int Height => IsEmpty ? 0 : MaxY - MinY + 1;

        /// <summary>
        /// The no-visible-pixel result stores Min 0 and Max -1, which reads as empty and makes
        /// Width and Height 0.
        /// </summary>
        public bool IsEmpty => MaxX < MinX || MaxY < MinY;
    }

    /// <summary>
    /// Decodes non-interlaced 8-bit greyscale, greyscale+alpha, RGB and RGBA
    /// PNGs and measures the bounds of the pixels whose alpha reaches a
    /// threshold. Opaque kinds report the whole canvas.
    /// </summary>
    public static class IconAlphaContentProbe
    {
        /// <summary>
        /// The comparison is greater than or equal, so with 128 an alpha of 128 counts as visible
        /// and 127 does not.
        /// </summary>
        public const byte DefaultAlphaThreshold = 128;

        // Upper bound on width * height, guarding against a forged header.
        public const int MaximumScannedPixels = 16_777_216;

        /// <summary>
        /// Compared with the first eight bytes of the input; a mismatch is reported as Damaged.
        /// </summary>
        private static ReadOnlySpan<byte> PngSignature =>
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static IconAlphaContentStatus MeasureVisibleBounds(
            byte[] png,
            out IconAlphaVisibleBounds bounds)
        {
            return MeasureVisibleBounds(png, DefaultAlphaThreshold, out bounds);
        }

        public static IconAlphaContentStatus MeasureVisibleBounds(
            byte[] png,
            byte alphaThreshold,
            out IconAlphaVisibleBounds bounds)
        {
            bounds = default;
            // Null or too-short input is Damaged before any parsing.
            if (png == null || png.Length < 33)
            {
                return IconAlphaContentStatus.Damaged;
            }

            if (!png.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                return IconAlphaContentStatus.Damaged;
            }

            int width = 0;
            int height = 0;
            int bitDepth = 0;
            int colorType = -1;
            bool headerSeen = false;
            bool transparencySeen = false;
            // Collects the IDAT payloads in file order, because the zlib stream may be split
            // across several chunks.
            using var compressed = new MemoryStream();

            int position = 8;
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and 4 trailing
            // bytes; the loop needs at least the length and type to remain.
            while (position + 8 <= png.Length)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(
                    png.AsSpan(position, 4));
                // The long sum keeps a huge length from wrapping past int; 12 covers length, type
                // and trailer, so a 13-byte chunk at position 8 needs the input to reach byte 33.
                if (length < 0 || (long)position + 12 + length > png.Length)
                {
                    return IconAlphaContentStatus.Damaged;
                }

                int data = position + 8;
                if (!headerSeen)
                {
                    // The first chunk after the signature must be a 13-byte IHDR; anything else is
                    // Damaged.
                    if (length != 13 || !IsChunkType(png, position + 4, 'I', 'H', 'D', 'R'))
                    {
                        return IconAlphaContentStatus.Damaged;
                    }

                    width = BinaryPrimitives.ReadInt32BigEndian(
                        png.AsSpan(data, 4));
                    height = BinaryPrimitives.ReadInt32BigEndian(
                        png.AsSpan(data + 4, 4));
                    bitDepth = png[data + 8];
                    colorType = png[data + 9];
                    byte compression = png[data + 10];
                    int filter = png[data + 11];
                    int interlace = png[data + 12];
                    // Only compression 0, filter method 0 and no interlacing are decoded; other
                    // header values are Unsupported rather than Damaged.
                    if (compression != 0 || filter != 0 || interlace != 0)
                    {
                        return IconAlphaContentStatus.Unsupported;
                    }

                    headerSeen = true;
                }
                else if (IsChunkType(png, position + 4, 'I', 'D', 'A', 'T'))
                {
                    // Appends this chunk's data; chunks of other types fall through and are
                    // skipped by the position step below.
                    compressed.Write(png, data, length);
                }
                else if (IsChunkType(png, position + 4, 't', 'R', 'N', 'S'))
                {
                    // Only its presence is recorded, and it matters only for the opaque colour
                    // types.
                    transparencySeen = true;
                }
                else if (IsChunkType(png, position + 4, 'I', 'E', 'N', 'D'))
                {
                    // Chunks after IEND are ignored.
                    break;
                }

                position += 12 + length;
            }

            // Dimensions are read as signed ints, so a header value with the top bit set comes out
            // negative and is rejected here.
            if (!headerSeen || width <= 0 || height <= 0)
            {
                return IconAlphaContentStatus.Damaged;
            }

            // Multiplied in long so a forged header cannot overflow; the cap also keeps the row
            // buffer sizes within int range.
            if ((long)width * height > MaximumScannedPixels)
            {
                return IconAlphaContentStatus.Unsupported;
            }

            // Only 8 bits per sample are decoded, so each sample is exactly one byte of the row.
            if (bitDepth != 8)
            {
                return IconAlphaContentStatus.Unsupported;
            }

            int bytesPerPixel;
            int alphaIndex;
            // PNG colour-type codes: 6 is RGBA and 4 greyscale with alpha, with alpha as the last
            // byte of each pixel; 0 and 2 are greyscale and RGB; any other type, palette images
            // included, is Unsupported.
            switch (colorType)
            {
                case 6:
                    bytesPerPixel = 4;
                    alphaIndex = 3;
                    break;
                case 4:
                    bytesPerPixel = 2;
                    alphaIndex = 1;
                    break;
                case 0:
                case 2:
                    // Opaque kinds have no alpha plane; a tRNS chunk would make
                    // some pixels transparent, which is not supported here.
                    if (transparencySeen)
                    {
                        return IconAlphaContentStatus.Unsupported;
                    }

                    // The whole canvas: a 40x30 image gives MinX 0, MinY 0, MaxX 39 and MaxY 29,
                    // without inflating any pixel data.
                    bounds = new IconAlphaVisibleBounds(
                        width,
                        height,
                        0,
                        0,
                        width - 1,
                        height - 1);
                    return IconAlphaContentStatus.Measured;
                default:
                    return IconAlphaContentStatus.Unsupported;
            }

            // Opaque types returned above without looking at IDAT; for alpha types, missing image
            // data is Damaged.
            if (compressed.Length == 0)
            {
                return IconAlphaContentStatus.Damaged;
            }

            long stride = (long)width * bytesPerPixel;
            // Each scanline is one filter-type byte followed by stride bytes; a 4x2 RGBA image has
            // stride 16 and needs 2 * 17 = 34 bytes.
            var raw = new byte[height * (1 + stride)];
            try
            {
                compressed.Position = 0;
                using (var zlib = new ZLibStream(compressed, CompressionMode.Decompress))
                {
                    int filled = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is
                    // full; a stream that ends early is Damaged, and inflated bytes beyond the
                    // buffer are never read.
                    while (filled < raw.Length)
                    {
                        int read = zlib.Read(raw, filled, raw.Length - filled);
                        if (read <= 0)
                        {
                            return IconAlphaContentStatus.Damaged;
                        }

                        filled += read;
                    }
                }
            }
            catch (Exception)
            {
                // Corrupt deflate data throws from ZLibStream and is reported as Damaged instead
                // of propagating.
                return IconAlphaContentStatus.Damaged;
            }

            // previous starts all zero, which is what the Up, Average and Paeth filters take as
            // the row above the first row.
            var previous = new byte[stride];
            var current = new byte[stride];
            // Starting inverted lets the first visible pixel set all four edges; right still at -1
            // afterwards means none was found.
            int left = int.MaxValue;
            int top = int.MaxValue;
            int right = -1;
            int bottom = -1;
            int source = 0;

            for (int row = 0; row < height; row++)
            {
                byte filter = raw[source];
                int pixels = source + 1;
                if (!Unfilter(filter, raw, pixels, current, previous, bytesPerPixel))
                {
                    return IconAlphaContentStatus.Damaged;
                }

                for (int pixel = 0; pixel < width; pixel++)
                {
                    // Alpha sits at byte alphaIndex within each pixel, so pixel 2 of an RGBA row
                    // reads current[11].
                    if (current[pixel * bytesPerPixel + alphaIndex] >= alphaThreshold)
                    {
                        if (pixel < left)
                        {
                            left = pixel;
                        }

                        if (pixel > right)
                        {
                            right = pixel;
                        }

                        if (row < top)
                        {
                            top = row;
                        }

                        // Rows are scanned top to bottom, so the last row holding a visible pixel
                        // is the bottom edge.
                        bottom = row;
                    }
                }

                // Swapping avoids a per-row allocation; the stale row left in current is fully
                // overwritten by Unfilter before it is read.
                var swap = previous;
                previous = current;
                current = swap;
                // Advances past this row's filter byte and its stride bytes.
                source += 1 + (int)stride;
            }

            // For an empty result Min is 0 and Max is -1, which IsEmpty recognises.
            if (right < 0)
            {
                bounds = new IconAlphaVisibleBounds(
                    width,
                    height,
                    0,
                    0,
                    -1,
                    -1);
                return IconAlphaContentStatus.NoVisiblePixels;
            }

            bounds = new IconAlphaVisibleBounds(width, height, left, top, right, bottom);
            return IconAlphaContentStatus.Measured;
        }

        /// <summary>
        /// Reverses one PNG scanline filter into current, reading the filtered bytes from raw at
        /// source and the rebuilt prior row from previous; the byte casts wrap modulo 256. Bytes
        /// before the first whole pixel use 0 for the left and upper-left neighbours. An unknown
        /// filter type returns false, which the caller reports as Damaged.
        /// </summary>
        private static bool Unfilter(
            byte filter,
            byte[] raw,
            int source,
            byte[] current,
            byte[] previous,
            int bytesPerPixel)
        {
            int length = current.Length;
            switch (filter)
            {
                case 0:
                    Array.Copy(raw, source, current, 0, length);
                    return true;
                case 1:
                    for (int index = 0; index < length; index++)
                    {
                        // left reads bytes this same pass has already rebuilt, so the loop must
                        // run from left to right.
                        int left = index >= bytesPerPixel ? current[index - bytesPerPixel] : 0;
                        current[index] = (byte)(raw[source + index] + left);
                    }

                    return true;
                case 2:
                    for (int index = 0; index < length; index++)
                    {
                        current[index] = (byte)(raw[source + index] + previous[index]);
                    }

                    return true;
                case 3:
                    for (int index = 0; index < length; index++)
                    {
                        // Average of left and up, rounded down: left 10 and up 21 add (31 >> 1) =
                        // 15 to the raw byte.
                        int left = index >= bytesPerPixel ? current[index - bytesPerPixel] : 0;
                        current[index] = (byte)(
                            raw[source + index] + ((left + previous[index]) >> 1));
                    }

                    return true;
                case 4:
                    for (int index = 0; index < length; index++)
                    {
                        int left = index >= bytesPerPixel ? current[index - bytesPerPixel] : 0;
                        int upLeft = index >= bytesPerPixel
                            ? previous[index - bytesPerPixel]
                            : 0;
                        current[index] = (byte)(
                            raw[source + index] + Paeth(left, previous[index], upLeft));
                    }

                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks whichever of left, up and upper-left is closest to left + up - upLeft, preferring
        /// left, then up, on ties. With left 10, up 20 and upLeft 15 the estimate is 15, the
        /// distances are 5, 5 and 0, so upLeft is chosen.
        /// </summary>
        private static int Paeth(int left, int up, int upLeft)
        {
            int estimate = left + up - upLeft;
            int leftDistance = Math.Abs(estimate - left);
            int upDistance = Math.Abs(estimate - up);
            int upLeftDistance = Math.Abs(estimate - upLeft);
            if (leftDistance <= upDistance && leftDistance <= upLeftDistance)
            {
                return left;
            }

            return upDistance <= upLeftDistance ? up : upLeft;
        }

        /// <summary>
        /// Compares the four bytes at index with ASCII letters; callers pass position + 4, just
        /// past the length field.
        /// </summary>
        private static bool IsChunkType(byte[] png, int index, char a, char b, char c, char d)
        {
            return png[index] == (byte)a
                && png[index + 1] == (byte)b
                && png[index + 2] == (byte)c
                && png[index + 3] == (byte)d;
        }
    }
}
