using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>One live peer: its platform identity, whether it is in the session, and its advertised capability.</summary>
    public readonly struct SessionMarkPeer
    {
        public SessionMarkPeer(ulong id, bool inSession, string capability)
        {
            Id = id;
            InSession = inSession;
            Capability = capability;
        }

        public ulong Id { get; }
        public bool InSession { get; }
        public string Capability { get; }
    }

    /// <summary>
    /// The advertised capability: the sender's identity together with the nonce a datagram to it must carry.
    /// </summary>
    public static class SessionMarkCapability
    {
        public const string Namespace = "imnb1";

        public static string Format(ulong sender, ulong nonce)
        {
            // Both values are written as 16 zero-padded lowercase hex digits, so sender 1 with
            // nonce 255 gives "imnb1:0000000000000001:00000000000000ff".
            return Namespace + ":" + sender.ToString("x16", CultureInfo.InvariantCulture)
                               + ":" + nonce.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>A capability whose embedded sender is not the roster entry it is read from is rejected.</summary>
        public static bool TryParse(string text, ulong expectedSender, out ulong sender, out ulong nonce)
        {
            sender = 0;
            nonce = 0;
            if (string.IsNullOrEmpty(text)) return false;
            var parts = text.Split(':');
            if (parts.Length != 3) return false;
            if (!string.Equals(parts[0], Namespace, StringComparison.Ordinal)) return false;
            if (!ulong.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out sender)) return false;
            if (!ulong.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nonce)) return false;
            // Zero means unset both in the gate and in the ledger, so a zero sender or nonce is
            // never accepted.
            if (sender == 0 || nonce == 0) return false;
            // An expected sender of zero skips the check that the embedded sender matches the
            // roster entry.
            return expectedSender == 0 || sender == expectedSender;
        }
    }

    /// <summary>
    /// The session nonce an inbound datagram must carry, and the last sequence accepted from each sender.
    /// </summary>
    public sealed class SessionMarkWireGate
    {
        private readonly Dictionary<ulong, uint> _lastSequence = new Dictionary<ulong, uint>();

        /// <summary>The nonce a sender must echo. Zero until one is installed.</summary>
        public ulong LocalNonce { get; private set; }

        /// <summary>Senders with a committed sequence.</summary>
        public int TrackedSenders => _lastSequence.Count;

        public ulong Rotate()
        {
            ulong nonce;
            do
            {
                // Zero is redrawn because a zero LocalNonce makes Allows reject every datagram.
                nonce = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
            } while (nonce == 0);
            Rotate(nonce);
            return nonce;
        }

        /// <summary>Install an exact nonce.</summary>
        public void Rotate(ulong nonce)
        {
            LocalNonce = nonce;
            // A new nonce clears the sequence table, so each sender starts over from any non-zero
            // sequence.
            _lastSequence.Clear();
        }

        public bool Allows(ulong sender, ulong nonce, uint sequence, ulong localId)
        {
            // Datagrams from this process and from a zero sender are refused.
            if (sender == 0 || sender == localId) return false;
            if (LocalNonce == 0 || nonce != LocalNonce) return false;
            // Zero would let a captured datagram be replayed forever once the table forgets it.
            if (sequence == 0) return false;
            // The sequence must be strictly greater than the last one, so an equal sequence counts
            // as a replay. Once a sender reaches uint.MaxValue, nothing more from it passes until
            // the nonce is rotated.
            return !_lastSequence.TryGetValue(sender, out var previous) || sequence > previous;
        }

        /// <summary>
        /// Commit is separate from Allows because every chunk of a batch carries the same sequence.
        /// Committing on the first chunk would refuse the rest.
        /// </summary>
        public void Commit(ulong sender, uint sequence)
        {
            if (sender == 0 || sequence == 0) return;
            _lastSequence[sender] = sequence;
        }
    }

    /// <summary>Items from one sender under one sequence.</summary>
    public sealed class SessionMarkBatch
    {
        public SessionMarkBatch(ulong sender, uint sequence, int entryCount)
        {
            Sender = sender;
            Sequence = sequence;
            Items = new List<SessionMarkItem>(entryCount);
        }

        public ulong Sender { get; }
        public uint Sequence { get; }
        public List<SessionMarkItem> Items { get; }
    }

    /// <summary>Outcome of one share, so the command and the tests can say what it was worth.</summary>
    public readonly struct SessionMarkShareResult
    {
        public SessionMarkShareResult(int peersConsidered, int peersAddressed, int datagramsSent, bool truncated)
        {
            PeersConsidered = peersConsidered;
            PeersAddressed = peersAddressed;
            DatagramsSent = datagramsSent;
            Truncated = truncated;
        }

        public int PeersConsidered { get; }
        public int PeersAddressed { get; }
        public int DatagramsSent { get; }
        public bool Truncated { get; }
    }

    /// <summary>
    /// The shared mark transport: sends marks to session peers in chunks stamped with each peer's nonce,
    /// and verifies and reassembles the chunks it receives. The wire format itself is
    /// <see cref="SessionMarkWire"/>.
    /// </summary>
    public sealed class SessionMarkDispatch
    {
        private readonly SessionMarkWireGate _gate = new SessionMarkWireGate();
        /// <summary>
        /// Pending batches are keyed by sender, recipient nonce and sequence, so chunks stamped
        /// with different nonces never merge.
        /// </summary>
        private readonly Dictionary<(ulong, ulong, uint), SessionMarkBatch[]> _pending =
            new Dictionary<(ulong, ulong, uint), SessionMarkBatch[]>();
        private readonly List<(ulong, ulong, uint)> _pendingOrder = new List<(ulong, ulong, uint)>();
        private readonly SessionMarkRetryTable _retry = new SessionMarkRetryTable();
        private uint _sequence;

        /// <summary>Most incomplete batches kept at once; the oldest is dropped first.</summary>
        private const int MaxInFlightBatches = 8;

        /// <summary>This process's platform identity; set once it is known.</summary>
        public ulong LocalId { get; set; }

        public ulong LocalNonce => _gate.LocalNonce;

        /// <summary>Batches still waiting for chunks, for tests and status.</summary>
        public int PendingBatches => _pending.Count;

        /// <summary>Peers the retry table tracks, for tests and status.</summary>
        public int ThrottledPeers => _retry.Count;

        /// <summary>Draw a new session nonce and clear the retry state.</summary>
        public ulong Rotate()
        {
            var nonce = _gate.Rotate();
            _retry.Clear();
            return nonce;
        }

        /// <summary>Install an exact session nonce.</summary>
        public void Rotate(ulong nonce)
        {
            _gate.Rotate(nonce);
            _retry.Clear();
        }

        /// <summary>
        /// One markers command: every identified item is sent to each live session peer that advertises
        /// the capability and that the retry table permits.
        /// </summary>
        public SessionMarkShareResult Share(
            IReadOnlyList<SessionMarkItem> items,
            IReadOnlyList<SessionMarkPeer> peers,
            ISessionMarkLink link)
        {
            // Without a link nothing is considered, not even the peers.
            if (link == null)
                return new SessionMarkShareResult(0, 0, 0, false);

            var considered = peers != null ? peers.Count : 0;
            if (items == null || items.Count == 0 || peers == null || peers.Count == 0)
                return new SessionMarkShareResult(considered, 0, 0, false);

            // Only identified items are sent; if none qualify, no sequence is used.
            var named = new List<SessionMarkItem>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].IsIdentified)
                    named.Add(items[i]);
            }
            if (named.Count == 0)
                return new SessionMarkShareResult(considered, 0, 0, false);

            _retry.BeginCommand();
            // One sequence covers every chunk of this share, for every peer.
            _sequence++;
            var chunks = new List<byte[]>(4);
            // The chunks are encoded once with a zero recipient nonce, then stamped per peer. A
            // failed encode sets Truncated, but the chunks it produced are still sent.
            var truncated = !SessionMarkWire.TryEncodeChunks(LocalId, 0, _sequence, named, chunks);
            var addressed = 0;
            var sent = 0;

            for (var index = 0; index < peers.Count; index++)
            {
                var peer = peers[index];
                if (!peer.InSession || peer.Id == 0 || peer.Id == LocalId) continue;
                // The capability must parse and name the same sender as its roster entry; this
                // also yields the nonce the peer expects.
                if (!SessionMarkCapability.TryParse(peer.Capability, peer.Id, out _, out var recipientNonce)) continue;

                // The peer and its current nonce are recorded before the retry table decides
                // whether to attempt it.
                _retry.ObservePeer(peer.Id, recipientNonce);
                if (!_retry.ShouldAttempt(peer.Id)) continue;
                // A peer counts as addressed once attempted, even if every send fails.
                addressed++;

                var acceptedChunks = 0;
                for (var c = 0; c < chunks.Count; c++)
                {
                    var datagram = SessionMarkWire.WithRecipientNonce(chunks[c], recipientNonce);
                    if (link.Send(peer.Id, datagram))
                    {
                        sent++;
                        acceptedChunks++;
                    }
                }

                // One accepted chunk is enough to note the peer as accepted. Only a peer that took
                // no chunk at all is noted as refused.
                if (acceptedChunks == 0)
                    _retry.NoteRefused(peer.Id, recipientNonce);
                else
                    _retry.NoteAccepted(peer.Id);
            }

            return new SessionMarkShareResult(considered, addressed, sent, truncated);
        }

        /// <summary>
        /// Drain at most <paramref name="maxReads"/> inbound datagrams, verify each against the session
        /// tag, and hand back complete batches through <paramref name="sink"/>.
        /// </summary>
        public int Poll(
            ISessionMarkLink link,
            IReadOnlyList<SessionMarkPeer> roster,
            Action<SessionMarkBatch> sink,
            int maxReads)
        {
            if (link == null || maxReads <= 0) return 0;
            var delivered = 0;
            for (var read = 0; read < maxReads; read++)
            {
                // The drain stops early when no datagram is waiting.
                if (!link.TryReceive(out var linkSender, out var datagram)) break;
                if (datagram == null || datagram.Length == 0) continue;
                if (!SessionMarkWire.LooksLikeOurs(datagram, datagram.Length)) continue;
                if (!SessionMarkWire.TryDecode(datagram, datagram.Length, out var packet)) continue;
                // The sender named in the packet must equal the sender the link reports, and an
                // unknown (zero) sender is refused.
                if (linkSender == 0 || packet.Sender != linkSender) continue;
                if (!InRoster(roster, linkSender)) continue;
                // The gate runs before Assemble, so refused datagrams never take a pending slot.
                if (!_gate.Allows(packet.Sender, packet.RecipientNonce, packet.Sequence, LocalId)) continue;

                var batch = Assemble(packet);
                if (batch == null) continue;

                // The sequence is committed only when a batch is complete; until then, later
                // chunks of the same sequence still pass the gate.
                _gate.Commit(packet.Sender, packet.Sequence);
                delivered++;
                // A delivered batch is counted even when no sink is given.
                sink?.Invoke(batch);
            }
            return delivered;
        }

        public void DropPending()
        {
            _pending.Clear();
            _pendingOrder.Clear();
        }

        private static bool InRoster(IReadOnlyList<SessionMarkPeer> roster, ulong sender)
        {
            // A null roster refuses every sender.
            if (roster == null) return false;
            for (var index = 0; index < roster.Count; index++)
            {
                // The first entry with this id decides the result.
                if (roster[index].Id == sender)
                    return roster[index].InSession;
            }
            return false;
        }

        private SessionMarkBatch Assemble(SessionMarkPacket packet)
        {
            // A chunk count of zero or one means a single datagram, which is valid only at index
            // 0.
            if (packet.ChunkCount <= 1)
            {
                if (packet.ChunkIndex != 0) return null;
                var single = new SessionMarkBatch(packet.Sender, packet.Sequence, packet.Items.Length);
                single.Items.AddRange(packet.Items);
                return single;
            }
            // More than 64 chunks, or an index beyond the count, is refused.
            if (packet.ChunkCount > SessionMarkWire.MaxChunksPerShare || packet.ChunkIndex >= packet.ChunkCount)
                return null;

            var key = (packet.Sender, packet.RecipientNonce, packet.Sequence);
            if (!_pending.TryGetValue(key, out var parts))
            {
                // With 8 batches in flight, the oldest incomplete one is dropped to make room.
                if (_pending.Count >= MaxInFlightBatches)
                {
                    var evicted = _pendingOrder[0];
                    _pendingOrder.RemoveAt(0);
                    _pending.Remove(evicted);
                }
                parts = new SessionMarkBatch[packet.ChunkCount];
                _pending[key] = parts;
                _pendingOrder.Add(key);
            }
            // A chunk that claims a different count than the first chunk of its batch is refused.
            if (parts.Length != packet.ChunkCount) return null;
            // A repeated chunk index is ignored, and the first copy is kept.
            if (parts[packet.ChunkIndex] != null) return null;

            var chunk = new SessionMarkBatch(packet.Sender, packet.Sequence, packet.Items.Length);
            chunk.Items.AddRange(packet.Items);
            parts[packet.ChunkIndex] = chunk;
            for (var index = 0; index < parts.Length; index++)
            {
                if (parts[index] == null) return null;
            }

            // The batch is removed before merging, so a completed batch no longer counts against
            // the in-flight cap.
            _pending.Remove(key);
            _pendingOrder.Remove(key);
            var whole = new SessionMarkBatch(packet.Sender, packet.Sequence, 0);
            // Items are merged in chunk-index order, whatever order the chunks arrived in.
            for (var index = 0; index < parts.Length; index++)
                whole.Items.AddRange(parts[index].Items);
            return whole;
        }
    }
}
