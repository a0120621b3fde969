using System;
using Solrelix.ItemMarker.Framework;

namespace Solrelix.ItemMarker.SessionMarks;

internal static partial class SessionMarkScanner
{
    /// <summary>
    /// The pickup-replicator identity read from the item's own data; false when it is missing or
    /// out of range.
    /// </summary>
    private static bool TryPickupIdentity(LevelGeneration.ItemInLevel item, out ulong keyHash, out ulong instance)
    {
        keyHash = 0UL;
        instance = 0UL;
        try
        {
            var data = item.pItemData;
            return SessionMarkInstanceIdentity.TryPickupReplicator(data.itemID, data.replicatorType, data.replicatorKey, out keyHash, out instance);
        }
        catch (Exception) { return false; }
    }
}
