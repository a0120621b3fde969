using System;
using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Bounded, session-scoped retry state for unreliable spontaneous broadcasts.
///
/// Each refusal makes the next attempt wait for more commands, up to a fixed number
/// of attempts; an accepted peer drops its entry. A peer nonce mismatch resets the
/// entry so remove-then-add on the same UserId is re-probed.
/// </summary>
public sealed class SessionMarkRetryTable
{
    /// <summary>
    /// After six refusals a peer is not retried until it is accepted, the table is cleared, or its
    /// nonce changes.
    /// </summary>
    public const int MaxAttemptsPerValue = 6;

    /// <summary>
    /// Commands to wait after the Nth refusal: 1st waits 2, 2nd waits 4, 3rd waits 8, 4th and later
    /// wait 16.
    /// </summary>
    private static readonly int[] SkipCommands = { 2, 4, 8, 16 };

    private sealed class Entry
    {
        internal int Attempts;
        internal int AttemptedAtCommand;
        internal ulong PeerNonce;
    }

    private readonly Dictionary<ulong, Entry> _entries = new();
    private int _command;

    public int Count => _entries.Count;

    public void Clear() => _entries.Clear();

    public void BeginCommand()
    {
        _command++;
    }

    /// <summary>
    /// Bind a peer's entry to the nonce it announced.
    ///
    /// The nonce distinguishes the same peer id across a leave/rejoin. Only an
    /// actual nonce change clears an entry.
    /// </summary>
    public void ObservePeer(ulong peerId, ulong peerNonce)
    {
        // Only existing entries are touched. A peer that was never refused is not tracked here.
        if (peerId == 0 || peerNonce == 0 || !_entries.TryGetValue(peerId, out var entry))
        {
            return;
        }

        // An entry with no nonce yet adopts the announced one instead of being reset.
        if (entry.PeerNonce != 0 && entry.PeerNonce != peerNonce)
        {
            _entries.Remove(peerId);
            return;
        }

        entry.PeerNonce = peerNonce;
    }

    public bool ShouldAttempt(ulong peerId)
    {
        if (peerId == 0)
        {
            return false;
        }

        if (!_entries.TryGetValue(peerId, out var entry))
        {
            return true;
        }

        if (entry.Attempts >= MaxAttemptsPerValue)
        {
            return false;
        }

        // An entry only exists after NoteRefused has incremented Attempts, so the index is at
        // least 0. Example: a third refusal at command 10 allows the next attempt at command 18.
        var need = SkipCommands[Math.Min(entry.Attempts, SkipCommands.Length) - 1];
        return _command >= entry.AttemptedAtCommand + need;
    }

    public void NoteRefused(ulong peerId, ulong peerNonce)
    {
        if (peerId == 0)
        {
            return;
        }

        if (!_entries.TryGetValue(peerId, out var entry))
        {
            entry = new Entry();
            _entries[peerId] = entry;
        }

        entry.Attempts++;
        entry.AttemptedAtCommand = _command;
        if (peerNonce != 0)
        {
            entry.PeerNonce = peerNonce;
        }
    }

    /// <summary>
    /// Dropping the entry means a later refusal starts again at the shortest wait.
    /// </summary>
    public void NoteAccepted(ulong peerId)
    {
        if (peerId != 0)
        {
            _entries.Remove(peerId);
        }
    }
}
