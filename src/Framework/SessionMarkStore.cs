using System;
using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Session-scoped marks, held entirely off the game's game-data block.
///
/// It keeps only the host's `SessionMarkItem` values and the capture buffers used
/// while the host recalls the completed session. The game block is not touched by
/// this type at all.
/// </summary>
public sealed class SessionMarkStore
{
    private readonly Dictionary<ulong, SessionMarkItem> _items = new();
    private readonly Dictionary<int, SessionMarkItem[]> _buffers = new();

    /// <summary>Nonce minted by the host when this session's mark session began.</summary>
    public ulong SessionToken { get; private set; }

    public int Count => _items.Count;

    public int CapturedCount => _buffers.Count;

    /// <summary>Add one mark. An identity already held is a no-op, so the same
    /// item is never marked twice.</summary>
    public bool Add(in SessionMarkItem item)
    {
        // Id zero means no identity and is never stored.
        if (item.Id == 0ul)
        {
            return false;
        }

        if (_items.ContainsKey(item.Id))
        {
            return false;
        }

        _items.Add(item.Id, item);
        return true;
    }

    /// <summary>
    /// Add one received copy only when it came from the current host nonce.
    /// </summary>
    public bool AddRemote(ulong sessionToken, in SessionMarkItem item)
    {
        // A zero token never matches, so until BeginSession sets a nonzero token, every remote
        // copy is refused.
        if (sessionToken == 0ul || sessionToken != SessionToken)
        {
            return false;
        }

        return Add(in item);
    }

    public bool Remove(ulong id) => _items.Remove(id);

    /// <summary>
    /// Drops marks only. The token and the captures stay, unlike BeginSession. Returns how many
    /// marks were removed.
    /// </summary>
    public int Clear()
    {
        var removed = _items.Count;
        _items.Clear();
        return removed;
    }

    /// <summary>
    /// Begin a new mark session under a new nonce, dropping all marks and captures.
    /// </summary>
    public void BeginSession(ulong sessionToken)
    {
        SessionToken = sessionToken;
        _items.Clear();
        _buffers.Clear();
    }

    /// <summary>
    /// Snapshot the host's current marks under a buffer index, keeping only those
    /// still resolvable through `stillValid`.
    /// </summary>
    public void Capture(int buffer, Func<SessionMarkItem, bool> stillValid)
    {
        var kept = new List<SessionMarkItem>(_items.Count);
        foreach (var item in _items.Values)
        {
            // A null predicate keeps every mark.
            if (stillValid == null || stillValid(item))
            {
                kept.Add(item);
            }
        }

        // Capturing again at the same index replaces the earlier snapshot.
        _buffers[buffer] = kept.ToArray();
    }

    /// <summary>Marks captured at `buffer`, or null when nothing was saved there.</summary>
    public SessionMarkItem[] Recall(int buffer)
    {
        // The stored array is returned as is, so writes by the caller change the capture itself.
        return _buffers.TryGetValue(buffer, out var items) ? items : null;
    }

    public bool HasCapture(int buffer) => _buffers.ContainsKey(buffer);

    public SessionMarkItem[] Snapshot()
    {
        var list = new List<SessionMarkItem>(_items.Count);
        foreach (var pair in _items)
        {
            list.Add(pair.Value);
        }

        // Sorting by Id keeps the snapshot order the same whatever order the dictionary holds.
        list.Sort((left, right) => left.Id.CompareTo(right.Id));
        return list.ToArray();
    }

    public bool Contains(ulong id) => _items.ContainsKey(id);
}
