using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>Pure selection rules; no Unity, Il2Cpp, marker or network reference.</summary>
    public static class SessionMarkSelection
    {
        /// <summary>Resources, keys and consumables belong only to their origin zone.</summary>
        public static bool IsOriginZoneOnly(SessionMarkTargetKind kind)
        {
            return kind == SessionMarkTargetKind.ResourcePack
                || kind == SessionMarkTargetKind.KeyItem
                || kind == SessionMarkTargetKind.Consumable;
        }

        /// <summary>
        /// This is the complement of IsOriginZoneOnly, so every kind not listed there, including
        /// resource containers and weak doors, counts as a facility.
        /// </summary>
        public static bool IsFacility(SessionMarkTargetKind kind) => !IsOriginZoneOnly(kind);

        /// <summary>Maps a facility fact or a marker type name to its facility kind.</summary>
        public static bool TryFacilityKindFor(string markerTypeName, string facilityKind, out SessionMarkTargetKind kind)
        {
            // The out value needs a default on every path. Facility facts are checked before the
            // marker type name, so a "SECDOOR" fact on a terminal marker still yields
            // SecurityDoor.
            kind = SessionMarkTargetKind.Terminal;
            if (facilityKind == "CONTAINER") { kind = SessionMarkTargetKind.ResourceContainer; return true; }
            if (facilityKind == "WEAKDOOR") { kind = SessionMarkTargetKind.WeakDoor; return true; }
            if (facilityKind == "SECDOOR") { kind = SessionMarkTargetKind.SecurityDoor; return true; }
            switch (markerTypeName)
            {
                case "LG_ComputerTerminal_Marker": kind = SessionMarkTargetKind.Terminal; return true;
                case "LG_HSU_Marker": kind = SessionMarkTargetKind.HydrostasisUnit; return true;
                case "LG_BulkheadDoorController_Marker": kind = SessionMarkTargetKind.BulkheadController; return true;
                case "LG_PowerGenerator_Marker": kind = SessionMarkTargetKind.PowerGenerator; return true;
                case "LG_SecurityDoor_Locks_Marker":
                case "LG_SecurityDoor_Marker": kind = SessionMarkTargetKind.SecurityDoor; return true;
                // On false the out value is Terminal, and callers must not read it as a match.
                default: kind = SessionMarkTargetKind.Terminal; return false;
            }
        }

        /// <summary>
        /// Every facility kind folds into the single Facility category.
        /// </summary>
        public static SessionMarkCategory CategoryOf(SessionMarkTargetKind kind)
        {
            switch (kind)
            {
                case SessionMarkTargetKind.ResourcePack: return SessionMarkCategory.ResourcePack;
                case SessionMarkTargetKind.KeyItem: return SessionMarkCategory.KeyItem;
                case SessionMarkTargetKind.Consumable: return SessionMarkCategory.Consumable;
                default: return SessionMarkCategory.Facility;
            }
        }

        /// <summary>
        /// The kinds an unfiltered command marks; resource containers and weak doors are not among them.
        /// </summary>
        public static bool SelectedByEmptyFilterList(SessionMarkTargetKind kind)
        {
            return kind == SessionMarkTargetKind.ResourcePack
                || kind == SessionMarkTargetKind.KeyItem
                || kind == SessionMarkTargetKind.Consumable
                || kind == SessionMarkTargetKind.Terminal
                || kind == SessionMarkTargetKind.HydrostasisUnit
                || kind == SessionMarkTargetKind.BulkheadController
                || kind == SessionMarkTargetKind.PowerGenerator
                || kind == SessionMarkTargetKind.SecurityDoor;
        }

        /// <summary>
        /// Selection decides whether a candidate is considered; placement must still be proven
        /// before it is shown or shared. A candidate carrying a <paramref name="facilityKind"/> fact
        /// is selected only by an explicit facility filter, security doors excepted.
        /// </summary>
        public static bool Selects(
            in SessionMarkPlan plan,
            SessionMarkTargetKind kind,
            string key,
            string displayName,
            string archetype,
            string facilityKind)
        {
            // This gate runs before the All check, so even -A does not select a candidate carrying
            // a facility fact unless the plan names a facility kind explicitly. Security doors are
            // the exception.
            if (facilityKind != null
                && !SessionMarkVisibility.ExplicitFacilityKind(in plan)
                && kind != SessionMarkTargetKind.SecurityDoor)
                return false;
            if (plan.All) return true;
            if (plan.Unfiltered && SelectedByEmptyFilterList(kind)) return true;
            // Category filters reach only resources, keys and consumables. A facility is selected
            // only by All, by the unfiltered default, or by a word match.
            if (IsOriginZoneOnly(kind) && SessionMarkFilters.IsCategorySelected(in plan, CategoryOf(kind)))
                return true;
            // Key, display name and archetype are each tried, and a match on any one of them
            // selects the candidate.
            return SessionMarkFilters.AnyWordMatches(in plan, key)
                || SessionMarkFilters.AnyWordMatches(in plan, displayName)
                || SessionMarkFilters.AnyWordMatches(in plan, archetype);
        }

        /// <summary>
        /// What a scan may put on screen: a resource, key or consumable from another zone is never shown;
        /// anything else must be selected and have an accepted placement.
        /// </summary>
        public static bool IsDisplayed(in SessionMarkPlan plan, in SessionMarkCandidate candidate)
        {
            // The cross-zone check comes first, so an origin-zone-only item from another zone
            // stays hidden even when it is selected and placed.
            if (candidate.CrossZone && IsOriginZoneOnly(candidate.Kind)) return false;
            if (!Selects(in plan, candidate.Kind, candidate.Key, candidate.DisplayName,
                candidate.Archetype, candidate.FacilityKind)) return false;
            return AcceptsPlacement(candidate.Kind, candidate.ZoneProven, candidate.DimensionContradicts);
        }

        /// <summary>
        /// A placement is accepted only when its zone is proven and its dimension does not
        /// contradict the scan.
        /// </summary>
        public static bool AcceptsPlacement(SessionMarkTargetKind kind, bool zoneProven, bool dimensionContradicts)
        {
            // The kind does not take part in this decision. A contradicting dimension overrides a
            // proven zone.
            if (dimensionContradicts) return false;
            return zoneProven;
        }

        /// <summary>Prove the node placement when it is known, otherwise the floor-location text.</summary>
        public static bool ProvenZone(bool nodePlacementKnown, bool nodeInQueryZone, bool floorTextNamesQueryZone)
        {
            // The floor text is consulted only when the node placement is unknown, so a known node
            // in another zone is never rescued by its text.
            return nodePlacementKnown ? nodeInQueryZone : floorTextNamesQueryZone;
        }

        public static bool IdentifiedForSharing(bool placementKnown, SessionMarkIdentityKind kind)
        {
            // A LocalInstance name is computed on each client separately, so it is never shared.
            return placementKnown
                && kind != SessionMarkIdentityKind.None
                && kind != SessionMarkIdentityKind.LocalInstance;
        }

        /// <summary>A local mark is kept whether or not its identity is proven.</summary>
        public static bool KeepsLocalMark(bool identityProven)
        {
            // Always true: the identity proof affects sharing only, never the local mark.
            return true;
        }

        /// <summary>
        /// Match ZONE_n as a whole word in FloorLocation. ZONE_1 names "ZONE_1" and
        /// "ZONE_1-BULK-A" but must not adopt a ZONE_15 placement.
        /// </summary>
        public static bool FloorLocationNamesZone(string floorLocation, int zoneNumber)
        {
            // A zone number of zero or below never matches.
            if (string.IsNullOrEmpty(floorLocation) || zoneNumber <= 0) return false;
            var token = "ZONE_" + zoneNumber;
            // A hit followed by a digit is skipped by searching again one character later.
            // Example: "ZONE_15,ZONE_1" with zone 1 skips the hit at 0 (followed by '5') and
            // accepts the hit at 8, which ends the string.
            for (var start = 0; start <= floorLocation.Length - token.Length;)
            {
                var hit = floorLocation.IndexOf(token, start, StringComparison.OrdinalIgnoreCase);
                if (hit < 0) return false;
                var end = hit + token.Length;
                // Only a trailing digit disqualifies a hit. The end of the string, "-" or a letter
                // all accept it.
                if (end >= floorLocation.Length || !IsDigit(floorLocation[end])) return true;
                start = hit + 1;
            }
            return false;
        }

        private static bool IsDigit(char character)
        {
            // This counts ASCII digits only; other Unicode digits do not block a match.
            return character >= '0' && character <= '9';
        }

        public readonly struct SessionMarkCandidate
        {
            public SessionMarkCandidate(
                SessionMarkTargetKind kind,
                string key,
                string displayName,
                string archetype,
                string facilityKind,
                bool crossZone,
                bool zoneProven,
                bool dimensionContradicts)
            {
                Kind = kind;
                Key = key;
                DisplayName = displayName;
                Archetype = archetype;
                FacilityKind = facilityKind;
                CrossZone = crossZone;
                ZoneProven = zoneProven;
                DimensionContradicts = dimensionContradicts;
            }

            public SessionMarkTargetKind Kind { get; }
            public string Key { get; }
            public string DisplayName { get; }
            public string Archetype { get; }
            public string FacilityKind { get; }
            /// <summary>Inside the request's number but in a different zone node.</summary>
            public bool CrossZone { get; }
            /// <summary>A zone node or the node's floor location names this zone.</summary>
            public bool ZoneProven { get; }
            /// <summary>The node's dimension definitively is not the one the query named.</summary>
            public bool DimensionContradicts { get; }
        }
    }
}
