using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>One marker's synchronised placement and identity; a slot below zero means no container.</summary>
    public readonly struct SessionMarkItem
    {
        public SessionMarkItem(
            int zoneNumber,
            int zoneId,
            int nodeId,
            int dimensionIndex,
            ulong keyHash,
            int slot,
            ulong instance,
            SessionMarkIdentityKind kind)
        {
            ZoneNumber = zoneNumber;
            ZoneId = zoneId;
            NodeId = nodeId;
            DimensionIndex = dimensionIndex;
            KeyHash = keyHash;
            Slot = slot;
            Instance = instance;
            Kind = kind;
            // The Id is computed once, from every field except ZoneNumber, so two items differing
            // only in zone number share an Id.
            Id = SessionMarkKeys.Combine(zoneId, nodeId, dimensionIndex, keyHash, slot, (byte)kind, instance);
        }

        public int ZoneNumber { get; }
        public int ZoneId { get; }
        public int NodeId { get; }
        public int DimensionIndex { get; }
        public ulong KeyHash { get; }
        public int Slot { get; }
        public ulong Instance { get; }
        public SessionMarkIdentityKind Kind { get; }
        public ulong Id { get; }
        public bool InContainer => Slot >= 0;
        /// <summary>
        /// Being identified also requires a non-zero instance and key hash, so such an item always
        /// passes the sharing filter with real values.
        /// </summary>
        public bool IsIdentified => Kind != SessionMarkIdentityKind.None
            && Kind != SessionMarkIdentityKind.LocalInstance
            && Instance != 0
            && KeyHash != 0;
    }

    /// <summary>
    /// 64-bit FNV-1a keys for names, placements and handles.
    /// </summary>
    public static class SessionMarkKeys
    {
        private const ulong Offset = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        /// <summary>FNV-1a of <paramref name="key"/> folded to invariant uppercase.</summary>
        public static ulong Hash(string key)
        {
            // Null and empty names hash to zero, which HashFirst and the match rules treat as no
            // name.
            if (string.IsNullOrEmpty(key)) return 0;
            var hash = Offset;
            for (var index = 0; index < key.Length; index++)
            {
                // Case is folded, so "key" and "KEY" hash alike. Each 16-bit char is mixed whole,
                // so results differ from byte-wise FNV-1a over UTF-8.
                var c = char.ToUpperInvariant(key[index]);
                hash ^= c;
                hash *= Prime;
            }
            return hash;
        }

        /// <summary>First non-empty of three candidate names, hashed the same way.</summary>
        public static ulong HashFirst(string first, string second, string third)
        {
            var candidate = Hash(first);
            if (candidate != 0) return candidate;
            candidate = Hash(second);
            return candidate != 0 ? candidate : Hash(third);
        }

        /// <summary>The key of one marker's placement and identity.</summary>
        public static ulong Combine(
            int zoneId,
            int nodeId,
            int dimensionIndex,
            ulong keyHash,
            int slot,
            ulong kind,
            ulong instance)
        {
            // The fields are mixed in a fixed order, each int widened to eight bytes. The slot is
            // offset by one, so the no-container slot of -1 enters as zero.
            return Mix(
                Mix(
                    Mix(
                        Mix(
                            Mix(
                                Mix(
                                    Mix(Offset, unchecked((uint)zoneId)),
                                    unchecked((uint)nodeId)),
                                unchecked((uint)dimensionIndex)),
                            keyHash),
                        unchecked((uint)(slot + 1))),
                    kind),
                instance);
        }

        /// <summary>A coordinate in whole decimetres, clamped to the integer range.</summary>
        public static int Quantise(float value)
        {
            // NaN and infinities quantise to zero, the same value as the origin.
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
            // Example: 1.25 becomes 12.5, which rounds to 13; -1.25 becomes -13.
            var scaled = Math.Round(value * 10d, MidpointRounding.AwayFromZero);
            if (scaled > int.MaxValue) return int.MaxValue;
            if (scaled < int.MinValue) return int.MinValue;
            return (int)scaled;
        }

        /// <summary>Coordinates of one placed block, for when its replicator cannot be read.</summary>
        public static ulong CombinePosition(float x, float y, float z)
        {
            // Positions are quantised first, so 1.2 and 1.24 both become 12 and hash alike.
            return Mix(Mix(Mix(Offset, unchecked((uint)Quantise(x))), unchecked((uint)Quantise(y))),
                unchecked((uint)Quantise(z)));
        }

        /// <summary>Two object handles, ordered as written: container before item, so the same pair always hashes alike.</summary>
        public static ulong CombineHandles(ulong first, ulong second)
        {
            // Swapping the two handles gives a different key.
            return Mix(Mix(Offset, first), second);
        }

        private static ulong Mix(ulong hash, ulong value)
        {
            // All eight bytes are fed in, least significant first.
            for (var shift = 0; shift < 64; shift += 8)
            {
                hash ^= unchecked((byte)(value >> shift));
                hash *= Prime;
            }
            return hash;
        }
    }

    /// <summary>
    /// Stable names for marked instances, decided from the values the caller was able to read.
    /// </summary>
    public static class SessionMarkInstanceIdentity
    {
        /// <summary>Identity from a pickup's item id, replicator type and key; false when any is missing or out of range.</summary>
        public static bool TryPickupReplicator(
            uint itemDataId,
            int replicatorType,
            ushort replicatorKey,
            out ulong keyHash,
            out ulong instance)
        {
            keyHash = 0;
            instance = 0;
            // The replicator type must be 1 to 3, and the key may be neither 0 nor 0xFFFF.
            if (itemDataId == 0 || replicatorType < 1 || replicatorType > 3 || replicatorKey == 0 || replicatorKey == ushort.MaxValue)
                return false;
            keyHash = itemDataId;
            // The type sits above the 16-bit key, so type 2 with key 5 gives 0x20005.
            instance = ((ulong)replicatorType << 16) | replicatorKey;
            return true;
        }

        /// <summary>Slot has first claim. Pickup replicators beat placed-block position; local is no cross-client identity.</summary>
        public static SessionMarkIdentityKind Decide(
            bool containerItem,
            int containerSlot,
            ulong containerIdentity,
            ulong replicatorKey,
            ulong position,
            int localOrdinal,
            out int slot,
            out ulong instance)
        {
            slot = -1;
            instance = 0;
            // For a container item, a slot with a container identity wins, then a replicator, then
            // a local ordinal. A container item never becomes PlacedBlock.
            if (containerItem)
            {
                if (containerSlot >= 0 && containerIdentity != 0)
                {
                    slot = containerSlot;
                    instance = containerIdentity;
                    return SessionMarkIdentityKind.ContainerSlot;
                }
                if (replicatorKey != 0)
                {
                    instance = replicatorKey;
                    return SessionMarkIdentityKind.Replicator;
                }
                if (localOrdinal >= 0 && (containerIdentity != 0 || position != 0))
                {
                    // For LocalInstance the slot holds the local ordinal, not the container slot.
                    slot = localOrdinal;
                    instance = containerIdentity != 0 ? containerIdentity : position;
                    return SessionMarkIdentityKind.LocalInstance;
                }
                return SessionMarkIdentityKind.None;
            }

            if (replicatorKey != 0)
            {
                instance = replicatorKey;
                return SessionMarkIdentityKind.Replicator;
            }
            if (position != 0)
            {
                instance = position;
                return SessionMarkIdentityKind.PlacedBlock;
            }
            return SessionMarkIdentityKind.None;
        }
    }

    /// <summary>
    /// A per-container memo assigning sequential ordinals to native handles, so a container holding
    /// several crates still names them apart when nothing better is readable.
    /// </summary>
    public sealed class SessionMarkInstanceMap
    {
        /// <summary>Most handle pairs remembered.</summary>
        public const int MaxEntries = 8192;

        private readonly Dictionary<ulong, int> _ordinals = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, int> _next = new Dictionary<ulong, int>();

        public int Count => _ordinals.Count;

        /// <summary>The ordinal for an item handle under a container handle, or -1 when unsupplied or over the bound.</summary>
        public int OrdinalFor(ulong containerHandle, ulong instanceHandle)
        {
            // A zero item handle gets no ordinal.
            if (instanceHandle == 0) return -1;
            var key = SessionMarkKeys.CombineHandles(containerHandle, instanceHandle);
            if (_ordinals.TryGetValue(key, out var ordinal)) return ordinal;
            // Once the map is full, pairs already known still answer, but new pairs get -1.
            if (_ordinals.Count >= MaxEntries) return -1;

            // Ordinals count from zero for each container handle: the first item gets 0, the next
            // 1.
            _next.TryGetValue(containerHandle, out var counter);
            _next[containerHandle] = counter + 1;
            _ordinals[key] = counter;
            return counter;
        }

        public void Clear()
        {
            _ordinals.Clear();
            _next.Clear();
        }
    }

    /// <summary>
    /// The facts a scan read from one candidate, to be matched against a synchronised marker.
    /// <see cref="Eligible"/> false means the candidate has no placement key and is rejected;
    /// <see cref="ZoneProven"/> is the scan's placement proof.
    /// </summary>
    public readonly struct SessionMarkMatchFacts
    {
        public SessionMarkMatchFacts(
            bool eligible,
            bool nodeKnown,
            int nodeId,
            bool zoneKnown,
            int zoneId,
            int dimensionIndex,
            ulong keyHash,
            SessionMarkIdentityKind kind,
            int slot,
            ulong instance,
            bool zoneProven)
        {
            Eligible = eligible;
            NodeKnown = nodeKnown;
            NodeId = nodeId;
            ZoneKnown = zoneKnown;
            ZoneId = zoneId;
            DimensionIndex = dimensionIndex;
            KeyHash = keyHash;
            Kind = kind;
            Slot = slot;
            Instance = instance;
            ZoneProven = zoneProven;
        }

        public bool Eligible { get; }
        public bool NodeKnown { get; }
        public int NodeId { get; }
        public bool ZoneKnown { get; }
        public int ZoneId { get; }
        public int DimensionIndex { get; }
        public ulong KeyHash { get; }
        public SessionMarkIdentityKind Kind { get; }
        public int Slot { get; }
        public ulong Instance { get; }
        public bool ZoneProven { get; }
    }

    /// <summary>
    /// Match one synchronised marker against one candidate; a similar prop must not inherit a name.
    /// </summary>
    public static class SessionMarkMatch
    {
        /// <summary>True only for a strict placement match; no fuzzy "least bad" fallback.</summary>
        public static bool Accepts(in SessionMarkItem data, in SessionMarkMatchFacts candidate)
        {
            // A zero Id or key hash never matches.
            if (data.Id == 0 || candidate.KeyHash == 0)
                return false;
            if (!candidate.Eligible)
                return false;
            if (candidate.KeyHash != data.KeyHash)
                return false;
            // Kind, slot and instance must agree exactly; the kinds are equal from here on.
            if (candidate.Kind != data.Kind || candidate.Slot != data.Slot || candidate.Instance != data.Instance)
                return false;
            if (candidate.Kind == SessionMarkIdentityKind.None && candidate.Instance == 0)
                return false;
            // When the marker carries a node, the candidate's node, zone and dimension must all
            // agree with it.
            if (data.NodeId != 0)
            {
                if (!candidate.NodeKnown || candidate.NodeId != data.NodeId)
                    return false;
                if (!candidate.ZoneKnown || candidate.ZoneId != data.ZoneId)
                    return false;
                return candidate.DimensionIndex == data.DimensionIndex;
            }

            // Without a node, only a candidate that has none either and stands in a proven zone matches.
            return !candidate.NodeKnown && candidate.ZoneProven;
        }

        /// <summary>Exactly one candidate may take a name; zero and many both decline.</summary>
        public static bool ExactlyOne(int candidates)
        {
            // A single candidate is accepted; both zero and many decline, so an ambiguous name is
            // never guessed.
            return candidates == 1;
        }
    }
}
