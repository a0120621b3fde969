/*
 * Tests sharing of session marks with no network. Loopback implements ISessionMarkLink over one
 * shared list, so a packet that one dispatcher sends is picked up by another dispatcher's
 * TryReceive. One test shares from one dispatcher to a roster of three and polls on the receiving
 * side; the other round-trips the wire encoding on its own.
 */
using Solrelix.ItemMarker.Framework;
using Xunit;

namespace ItemMarker.Tests;

public class SharingTests
{
    /// <summary>A loopback transport between dispatchers in this process.</summary>
    private sealed class Loopback(ulong self, List<(ulong From, ulong To, byte[] Payload)> wire) : ISessionMarkLink
    {
        /// <summary>
        /// Send always succeeds and appends a packet tagged with both the sender's and the target's
        /// id.
        /// </summary>
        public bool Send(ulong peerId, byte[] payload)
        {
            wire.Add((self, peerId, payload));
            return true;
        }

        public bool TryReceive(out ulong senderId, out byte[] payload)
        {
            // Takes the oldest packet addressed to this id and removes it, so each copy is
            // delivered once. With none left, it returns false, sender 0 and a null payload.
            int index = wire.FindIndex(packet => packet.To == self);
            senderId = index >= 0 ? wire[index].From : 0UL;
            payload = index >= 0 ? wire[index].Payload : null;
            if (index >= 0)
                wire.RemoveAt(index);
            return index >= 0;
        }
    }

    /// <summary>
    /// The other constructor values are fixed, so the marks differ only by identity kind, slot and
    /// instance.
    /// </summary>
    private static SessionMarkItem Mark(SessionMarkIdentityKind kind, int slot = -1, ulong instance = 0x10005UL) =>
        new(2, 7, 11, 0, 0xABCDUL, slot, instance, kind);

    [Fact]
    public void AMarkSharedByOnePeerReachesACapablePeerOnlyOnce()
    {
        var wire = new List<(ulong From, ulong To, byte[] Payload)>();
        var alice = new SessionMarkDispatch { LocalId = 1 };
        var bob = new SessionMarkDispatch { LocalId = 2 };
        // Each dispatcher's rotated nonce goes into its roster capability string. Peer 3 has no
        // capability string at all.
        alice.Rotate();
        var bobNonce = bob.Rotate();
        var roster = new[]
        {
            new SessionMarkPeer(1, true, SessionMarkCapability.Format(1, alice.LocalNonce)),
            new SessionMarkPeer(2, true, SessionMarkCapability.Format(2, bobNonce)),
            new SessionMarkPeer(3, true, null),
        };
        var marks = new[] { Mark(SessionMarkIdentityKind.PickupReplicator), Mark(SessionMarkIdentityKind.LocalInstance, 0) };

        var result = alice.Share(marks, roster, new Loopback(1, wire));
        // Of the three peers considered, only one is addressed: the sender itself and the peer
        // without a capability are skipped, and one datagram goes out.
        Assert.Equal((3, 1, 1), (result.PeersConsidered, result.PeersAddressed, result.DatagramsSent));
        Assert.DoesNotContain(wire, packet => packet.To == 3);

        // A replayed datagram is refused by the receiver's gate.
        wire.Add(wire[0]);
        var received = new List<SessionMarkBatch>();
        Assert.Equal(1, bob.Poll(new Loopback(2, wire), roster, received.Add, 8));
        var batch = Assert.Single(received);
        Assert.Equal(1UL, batch.Sender);
        // Only the PickupReplicator mark arrives; the LocalInstance mark is not shared.
        Assert.Equal(marks[0].Id, Assert.Single(batch.Items).Id);
        // Both copies were taken off the wire, the replay included.
        Assert.Empty(wire);
    }

    [Fact]
    public void TheWireFormatRoundTripsEveryShareableIdentityKindAndDropsTheOthers()
    {
        var marks = new[]
        {
            Mark(SessionMarkIdentityKind.ContainerSlot, 3),
            Mark(SessionMarkIdentityKind.Replicator),
            Mark(SessionMarkIdentityKind.PlacedBlock),
            Mark(SessionMarkIdentityKind.PickupReplicator),
            Mark(SessionMarkIdentityKind.LocalInstance, 0),
            Mark(SessionMarkIdentityKind.None),
        };
        var datagram = SessionMarkWire.Encode(5, 9, 1, marks);

        Assert.True(SessionMarkWire.TryDecode(datagram, datagram.Length, out var packet));
        // Only the first four kinds survive the round trip; LocalInstance and None are dropped by
        // Encode.
        Assert.Equal(marks.Take(4).Select(mark => mark.Id), packet.Items.Select(item => item.Id));
    }
}
