/*
 * Decides which kind of node places an item mark and whether that placement counts as proof.
 * Choose picks the source, ProvesPlacement requires a source and a known zone, and
 * IdentifiedForSharing hands that proof to the selection rule that also weighs the identity kind.
 */
namespace Solrelix.ItemMarker.Framework
{
    /// <summary>Which node places an item mark, and what that placement proves.</summary>
    public static class SessionMarkItemPlacement
    {
        /// <summary>
        /// The checks run in fixed priority: own, then terminal, container and area. For example,
        /// terminal and area both true yields Terminal, and all four false yields None.
        /// </summary>
        public static SessionMarkNodeSource Choose(bool ownNode, bool terminalNode, bool containerNode, bool areaNode)
        {
            if (ownNode) return SessionMarkNodeSource.Own;
            if (terminalNode) return SessionMarkNodeSource.Terminal;
            if (containerNode) return SessionMarkNodeSource.Container;
            if (areaNode) return SessionMarkNodeSource.Area;
            return SessionMarkNodeSource.None;
        }

        public static bool ProvesPlacement(SessionMarkNodeSource source, bool nodeZoneKnown)
        {
            return source != SessionMarkNodeSource.None && nodeZoneKnown;
        }

        public static bool IdentifiedForSharing(SessionMarkNodeSource source, bool nodeZoneKnown, SessionMarkIdentityKind identity)
        {
            return SessionMarkSelection.IdentifiedForSharing(ProvesPlacement(source, nodeZoneKnown), identity);
        }

        /// <summary>
        /// A node id of zero counts as no node, even when the node is reported as known.
        /// </summary>
        public static bool CanTravelWithNode(bool nodeKnown, int nodeId)
        {
            return nodeKnown && nodeId != 0;
        }

        public static bool ContainerOwns(bool containerPresent, bool underContainer, bool underProvenSlot)
        {
            // A present container owns the item only when the item sits under it directly or under
            // a slot that was proven.
            return containerPresent && (underContainer || underProvenSlot);
        }
    }
}
