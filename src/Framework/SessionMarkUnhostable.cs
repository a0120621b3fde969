using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Bounded set of instance ids noted as unhostable.
///
/// The raw id is intentionally session-local and not serialized.
/// </summary>
public sealed class SessionMarkUnhostable
{
    public const int MaxEntries = 4096;

    private readonly HashSet<int> _instanceIds = new();

    public int Count => _instanceIds.Count;

    public bool Contains(int instanceId) => instanceId != 0 && _instanceIds.Contains(instanceId);

    public void Note(int instanceId)
    {
        // Zero is never stored. Once the set is full, new ids are dropped without evicting older
        // ones; only Clear frees room.
        if (instanceId == 0 || _instanceIds.Count >= MaxEntries)
        {
            return;
        }

        _instanceIds.Add(instanceId);
    }

    public void Clear() => _instanceIds.Clear();
}
