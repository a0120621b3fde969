using System.Collections.Generic;
using Solrelix.ItemMarker.Handlers;

namespace Solrelix.ItemMarker.Managers
{
    /// <summary>
    /// The live markers: a marker joins once its native marker is set up and leaves when destroyed.
    /// </summary>
    public static class ItemMarkerManager
    {
        private static readonly List<ItemMarkerBase> Markers = new();

        internal static void Register(ItemMarkerBase marker)
        {
            if (!Markers.Contains(marker))
                Markers.Add(marker);
        }

        internal static void Unregister(ItemMarkerBase marker) => Markers.Remove(marker);

        /// <summary>A fresh list, so callers may destroy markers while walking it.</summary>
        public static List<ItemMarkerBase> SnapshotMarkers() => new(Markers);
    }
}
