using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// One chunk of a session-mark share. ``ChunkIndex`` and ``ChunkCount`` place it
/// within its share; ``Sequence`` is unique per sharing host for that delivery.
/// ``RecipientNonce`` names the receiver incarnation the chunk was stamped for.
/// </summary>
public sealed class SessionMarkPacket
{
    public SessionMarkPacket(ulong sender, ulong recipientNonce, uint sequence, int chunkIndex, int chunkCount, SessionMarkItem[] items)
    {
        Sender = sender;
        RecipientNonce = recipientNonce;
        Sequence = sequence;
        ChunkIndex = chunkIndex;
        ChunkCount = chunkCount;
        Items = items;
    }

    public ulong Sender { get; }

    public ulong RecipientNonce { get; }

    public uint Sequence { get; }

    public int ChunkIndex { get; }

    public int ChunkCount { get; }

    public SessionMarkItem[] Items { get; }
}

/// <summary>Encoder and decoder for the session-share payload. No SNetwork types,
/// so a unit test can drive it without the game.</summary>
public static class SessionMarkWire
{
    /// <summary>
    /// Stored at byte 6. The decoder rejects any other value.
    /// </summary>
    public const byte Version = 3;

    /// <summary>Six-byte prefix that opens every packet.</summary>
    private static readonly byte[] Magic = { (byte)'I', (byte)'M', (byte)'P', (byte)'S', (byte)'M', (byte)'B' };

    /// <summary>Largest encoded chunk: the header plus ``MaxEntriesPerPacket`` entries.</summary>
    public static int MaxPacketLength => 3108;

    public static int MagicLengthValue => Magic.Length;

    /// <summary>
    /// Must equal Magic.Length, because the fixed header offsets below assume six magic bytes.
    /// </summary>
    private const int MagicLength = 6;

    /// <summary>
    /// 36 bytes: magic 0-5, version 6, transport 7, sender 8-15, recipient nonce 16-23, sequence
    /// 24-27, chunk index 28-29, chunk count 30-31, entry count 32-33, reserved 34-35.
    /// LengthFor(96) = 36 + 3072 = 3108, which is MaxPacketLength.
    /// </summary>
    private const int HeaderLength = MagicLength + 1 + 1 + 8 + 8 + 4 + 2 + 2 + 2 + 2;

    /// <summary>Per entry: kind, a reserved byte, zone number (2), zone id (4),
    /// node (4), dimension (2), slot (2), key hash (8) and instance (8).</summary>
    private const int EntryLength = 32;

    /// <summary>Recipient nonce at bytes 16-23 of the header; the sender at 8-15
    /// stays the same for every recipient.</summary>
    private const int NonceOffset = 16;

    /// <summary>Caller-supplied chunks are split at this entry count. Large pools
    /// append more chunks on the same stable sequence until all are delivered.</summary>
    public const int MaxEntriesPerPacket = 96;

    /// <summary>Upper bound on total chunks for one logical share.</summary>
    public const int MaxChunksPerShare = 64;

    private const int KindScan = 1;

    public static int LengthFor(int count)
    {
        // Example: 2 entries give 36 + 64 = 100 bytes.
        return HeaderLength + (EntryLength * count);
    }

    /// <summary>A record belongs to this mod only if it starts with ``Magic`` - one
    /// byte-compare, so it runs on every inbound chat record.</summary>
    public static bool LooksLikeOurs(byte[] buffer, int length)
    {
        // Requires the six magic bytes to lie within the stated length.
        if (buffer == null || length < MagicLengthValue || length > buffer.Length)
        {
            return false;
        }

        for (var i = 0; i < MagicLengthValue; i++)
        {
            if (buffer[i] != Magic[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Encode a share as chunks. Return <c>false</c> if the pool needs
    /// more than <see cref="MaxChunksPerShare"/> chunks.</summary>
    public static bool TryEncodeChunks(
        ulong sender,
        ulong recipientNonce,
        uint sequence,
        IReadOnlyList<SessionMarkItem> items,
        List<byte[]> sink)
    {
        if (sink == null)
        {
            return false;
        }

        // The sink is cleared first, so a false return leaves it empty. Zero items succeed with no
        // chunks.
        sink.Clear();
        var count = items != null ? items.Count : 0;
        if (count == 0)
        {
            return true;
        }

        // Ceiling division: 97 items give 2 chunks (96 + 1). The most one share can carry is 64 *
        // 96 = 6144 items.
        var chunkCount = (count + (MaxEntriesPerPacket - 1)) / MaxEntriesPerPacket;
        if (chunkCount > MaxChunksPerShare)
        {
            return false;
        }

        for (var i = 0; i < chunkCount; i++)
        {
            var offset = i * MaxEntriesPerPacket;
            var chunkItems = Math.Min(MaxEntriesPerPacket, count - offset);
            // Every chunk of a share carries the same sequence and chunk count; only the index and
            // the entries differ.
            sink.Add(EncodeChunk(sender, recipientNonce, sequence, i, chunkCount, items, offset, chunkItems));
        }

        return true;
    }

    /// <summary>Single-chunk encode, capped at ``MaxEntriesPerPacket``.</summary>
    public static byte[] Encode(ulong sender, ulong recipientNonce, uint sequence, IReadOnlyList<SessionMarkItem> items)
    {
        // Items past the 96th are dropped, not split into further chunks.
        var count = Math.Min(items != null ? items.Count : 0, MaxEntriesPerPacket);
        return EncodeChunk(sender, recipientNonce, sequence, 0, 1, items, 0, count);
    }

    /// <summary>
    /// Same bytes with a different recipient. Encode once, then stamp per
    /// recipient instead of serializing every entry again.
    /// </summary>
    public static byte[] WithRecipientNonce(byte[] encoded, ulong recipientNonce)
    {
        // Null or too-short input is returned unchanged.
        if (encoded == null || encoded.Length < HeaderLength)
        {
            return encoded;
        }

        // Works on a copy so the shared encoding can be stamped again for the next recipient. Only
        // bytes 16-23 change.
        var copy = new byte[encoded.Length];
        Buffer.BlockCopy(encoded, 0, copy, 0, encoded.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(copy.AsSpan(NonceOffset), recipientNonce);
        return copy;
    }

    private static byte[] EncodeChunk(
        ulong sender,
        ulong recipientNonce,
        uint sequence,
        int chunkIndex,
        int chunkCount,
        IReadOnlyList<SessionMarkItem> items,
        int offset,
        int count)
    {
        var buffer = new byte[LengthFor(count)];
        var span = buffer.AsSpan();
        Magic.CopyTo(span);
        span[6] = Version;
        // Transport id. The decoder accepts only 1.
        span[7] = 1;
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(8), sender);
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(NonceOffset), recipientNonce);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(24), sequence);
        // Index and count are stored in 16 bits. TryEncodeChunks keeps both at 64 or below.
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(28), (ushort)chunkIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(30), (ushort)chunkCount);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(32), (ushort)count);
        // Reserved: written as zero and never read back.
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(34), 0);

        var at = HeaderLength;
        for (var i = 0; i < count; i++)
        {
            var item = items[offset + i];
            span[at] = (byte)item.Kind;
            span[at + 1] = 0;
            // ZoneNumber, DimensionIndex and Slot are narrowed to 16 bits without a range check,
            // so values outside the short range wrap.
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(at + 2), (short)item.ZoneNumber);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(at + 4), item.ZoneId);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(at + 8), item.NodeId);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(at + 12), (short)item.DimensionIndex);
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(at + 14), (short)item.Slot);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(at + 16), item.KeyHash);
            BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(at + 24), item.Instance);
            at += EntryLength;
        }

        return buffer;
    }

    /// <summary>Validate length, magic, version and header, then read each entry,
    /// skipping malformed ones. A ``length`` past ``buffer.Length`` is rejected.</summary>
    public static bool TryDecode(byte[] buffer, int length, out SessionMarkPacket packet)
    {
        packet = null;
        // A length past the end of the buffer is refused rather than read.
        if (buffer == null || length <= 0 || length > buffer.Length)
        {
            return false;
        }

        if (length < HeaderLength)
        {
            return false;
        }

        ReadOnlySpan<byte> span = new(buffer, 0, length);
        if (LooksLikeOurs(buffer, length) == false)
        {
            return false;
        }

        if (span[MagicLengthValue] != Version)
        {
            return false;
        }

        // Transport id.
        if (span[MagicLengthValue + 1] != 1)
        {
            return false;
        }

        var sender = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(8));
        var recipientNonce = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(NonceOffset));
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(24));
        var chunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(28));
        var chunkCount = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(30));
        // The entry count sits at offset 32, where EncodeChunk writes it.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(32));

        // Reject zero identities and malformed chunk counts.
        if (sender == 0 || recipientNonce == 0 || sequence == 0)
        {
            return false;
        }

        // chunkIndex is 0-based and must lie below chunkCount.
        if (chunkCount == 0 || chunkCount > MaxChunksPerShare || chunkIndex >= chunkCount)
        {
            return false;
        }

        if (count > MaxEntriesPerPacket)
        {
            return false;
        }

        // A short buffer is refused whole rather than read in part. Trailing bytes past the last
        // entry are allowed.
        if (length < LengthFor(count))
        {
            return false;
        }

        var items = new List<SessionMarkItem>(count);
        var at = HeaderLength;
        for (var i = 0; i < count; i++)
        {
            var kind = span[at];
            var zoneNumber = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(at + 2));
            var zoneId = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(at + 4));
            var node = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(at + 8));
            var dimension = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(at + 12));
            var slot = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(at + 14));
            var keyHash = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(at + 16));
            var instance = BinaryPrimitives.ReadUInt64LittleEndian(span.Slice(at + 24));
            at += EntryLength;

            var parsedKind = (SessionMarkIdentityKind)kind;
            // Kinds 1-3 and PickupReplicator are accepted. Any other kind skips just that entry,
            // not the packet.
            if ((kind < 1 || kind > 3) && parsedKind != SessionMarkIdentityKind.PickupReplicator)
            {
                continue;
            }

            // A zero key hash or instance drops the entry.
            if (keyHash == 0 || instance == 0)
            {
                continue;
            }

            if (parsedKind == SessionMarkIdentityKind.PickupReplicator)
            {
                // A replicator row carries the -1 slot sentinel, a node, a dimension and
                // a 32-bit key; its instance holds an item mode (1-3) above a 16-bit
                // index that is neither 0 nor 65535.
                if (slot != -1 || node == 0 || dimension < 0 || keyHash > uint.MaxValue)
                {
                    continue;
                }

                // The mode takes every bit above 16, so any higher bit set pushes it past 3.
                // Example: 0x20005 gives mode 2, index 5.
                var itemMode = instance >> 16;
                if (itemMode < 1 || itemMode > 3)
                {
                    continue;
                }

                var instanceIndex = (ushort)instance;
                if (instanceIndex == 0 || instanceIndex == ushort.MaxValue)
                {
                    continue;
                }
            }

            items.Add(new SessionMarkItem(
                zoneNumber,
                zoneId,
                node,
                dimension,
                keyHash,
                slot,
                instance,
                parsedKind));
        }

        // Items can be fewer than the header count once malformed entries are skipped; the packet
        // still decodes.
        packet = new SessionMarkPacket(sender, recipientNonce, sequence, chunkIndex, chunkCount, items.ToArray());
        return true;
    }

    /// <summary>For the log line.</summary>
    public static string Describe(SessionMarkPacket packet)
    {
        // ChunkIndex is shown 1-based.
        return packet == null
            ? "none"
            : $"v{Version} seq={packet.Sequence} chunk={packet.ChunkIndex + 1}/{packet.ChunkCount} entries={packet.Items.Length}";
    }
}
