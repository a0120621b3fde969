/*
 * Reads a PNG's width and height from its header bytes and checks the size against a 256x256
 * expectation, a 128x128 upstream size, squareness and powers of two. DescribeSize turns a size
 * into a message that lists its problems.
 */
using System.Buffers.Binary;

namespace Solrelix.ItemMarker.Framework;

public static class PngProbe
{
    public const int ExpectedWidth = 256;
    public const int ExpectedHeight = 256;
    public const int UpstreamIconSize = 128;

    private static ReadOnlySpan<byte> Signature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static bool TryReadSize(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Needs at least 24 bytes: the 8-byte Signature, then the first chunk's length and type,
        // whose type at offsets 12..15 must be IHDR, then width and height at 16 and 20.
        if (bytes.Length < 24 || !bytes[..8].SequenceEqual(Signature)) return false;
        if (bytes[12] != 'I' || bytes[13] != 'H' || bytes[14] != 'D' || bytes[15] != 'R') return false;
        width = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(16, 4));
        height = BinaryPrimitives.ReadInt32BigEndian(bytes.Slice(20, 4));
        // A width or height of zero fails the probe, and so does a value that reads as negative
        // because its high bit is set.
        return width > 0 && height > 0;
    }

    public static bool IsDefaultSize(int width, int height) =>
        width == ExpectedWidth && height == ExpectedHeight;

    public static bool IsUpstreamSize(int width, int height) =>
        width == UpstreamIconSize && height == UpstreamIconSize;

    public static bool IsSquare(int width, int height) => width > 0 && width == height;

    /// <summary>
    /// Clearing the lowest set bit leaves zero only for a single-bit value: 256 &amp; 255 is 0, but
    /// 192 &amp; 191 is 128.
    /// </summary>
    public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

    public static string DescribeSize(int width, int height)
    {
        var problems = new List<string>();
        if (!IsSquare(width, height)) problems.Add("not square");
        if (!IsPowerOfTwo(width) || !IsPowerOfTwo(height)) problems.Add("not a power of two");
        // The expected size is always appended, so even a 256x256 input yields "256x256 (expected
        // 256x256)".
        problems.Add($"expected {ExpectedWidth}x{ExpectedHeight}");
        return $"{width}x{height} ({string.Join(", ", problems)})";
    }
}
