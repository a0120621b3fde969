// Stand-in for UnityEngine (host engine) images: Texture2D, Sprite and ImageConversion.LoadImage (PNG header/CRC/chunk check only, no pixel decode).
using System.Buffers.Binary;

namespace UnityEngine
{
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }

        public int height { get; internal set; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot argument is ignored and not kept, unlike Unity, which stores it as
        /// Sprite.pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        private static readonly uint[] s_crcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>
        /// Only PNG data passes here, and only its chunk layout is checked before width and height
        /// are set; unlike Unity, which also accepts JPG and decodes the pixels into the texture.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
            if (data == null || data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(signature)) return false;
            // The first chunk must be a 13-byte IHDR with a matching CRC over type + data.
            if (BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(8)) != 13 || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)
                || Crc32(data.AsSpan(12, 17)) != BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(29))) return false;
            int width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            int height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (width <= 0 || height <= 0) return false;

            bool sawData = false, sawEnd = false;
            for (long at = 33; !sawEnd && at + 12 <= data.Length;)
            {
                long length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)at));
                if (at + 12 + length > data.Length) break;
                var type = data.AsSpan((int)at + 4, 4);
                sawData |= type.SequenceEqual("IDAT"u8);
                sawEnd = type.SequenceEqual("IEND"u8);
                at += 12 + length;
            }
            if (!sawData || !sawEnd) return false;

            tex.width = width;
            tex.height = height;
            return true;
        }

        private static uint Crc32(ReadOnlySpan<byte> bytes)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in bytes) c = s_crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }
}
