/*
 * Hosts marker components on scene objects of eight fixed engine types, turns the live marker
 * snapshot into session-mark targets for a target zone, and resolves a stored SessionMarkItem back
 * to a single marker. Hosting runs through SceneIndex, which advances the lazy SweepScene
 * enumeration in two ways: warmup moves it a bounded batch at a time, and a scan drives it to the
 * end first. Collection splits markers by whether they carry an item source. Items are classified
 * from their pickup types, placed on a course node by a priority chain, and identified by
 * container slot, replicator key, pickup identity or position; facilities use their kind name or
 * terminal key and their position. Matching recomputes the same facts, so a record resolves only
 * when a candidate reproduces them. LocalOrdinals, Unhostable, SceneIndex and the warning flag are
 * the shared per-level state that ForgetPerLevelState clears.
 */
using System;
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers;
using Solrelix.ItemMarker.Handlers.Markers;
using Solrelix.ItemMarker.Managers;

namespace Solrelix.ItemMarker.SessionMarks;

internal static partial class SessionMarkScanner
{
    /// <summary>
    /// Largest batch HostAll hosts before yielding. For example, 50 instances of one type are
    /// hosted as 24, 24 and then 2.
    /// </summary>
    private const int HostsPerWarmupFrame = 24;

    /// <summary>
    /// IsSelfOrAncestor checks the start transform and then up to five parents, six transforms in
    /// all (depth 0 through 5).
    /// </summary>
    private const int MaxSlotAncestorDepth = 6;

    /// <summary>
    /// Handed to SceneIndex.Advance in place of the method group. Each invocation returns a fresh
    /// lazy enumeration of SweepScene.
    /// </summary>
    private static readonly Func<System.Collections.Generic.IEnumerable<(int Total, int Hosted)>> CreateSweep = SweepScene;
    /// <summary>
    /// Per-level ordinals keyed by native container and item handles. They are consulted only for
    /// container items that have neither a provable slot nor a replicator key.
    /// </summary>
    private static readonly SessionMarkInstanceMap LocalOrdinals = new();

    /// <summary>
    /// Instance IDs whose hosting threw or whose marker refused the host. Host skips them, so later
    /// sweeps do not retry them until ForgetPerLevelState clears the set.
    /// </summary>
    private static readonly SessionMarkUnhostable Unhostable = new();

    /// <summary>
    /// Holds the swept-this-level state that SceneReady, WarmupStep and EnsureSessionMarkHosts
    /// consult, and drives the sweep enumeration.
    /// </summary>
    private static readonly SessionMarkSceneIndex SceneIndex = new();

    /// <summary>
    /// Makes WarnUnresolvedSlotOrdinal write only once; ForgetPerLevelState re-arms it.
    /// </summary>
    private static bool _slotUnresolvedLogged;

    /// <summary>
    /// Returns an empty list when the engine finds no zone array. Null entries are skipped, and a
    /// zone without NavInfo is reported with number 0.
    /// </summary>
    internal static System.Collections.Generic.List<SessionMarkZoneInfo> ReadZones()
    {
        var zones = new System.Collections.Generic.List<SessionMarkZoneInfo>();
        var all = UnityEngine.Object.FindObjectsOfType<LevelGeneration.LG_Zone>();
        if (all == null)
            return zones;
        for (int i = 0; i < all.Length; i++)
        {
            LevelGeneration.LG_Zone zone = all[i];
            if (zone == null)
                continue;
            int number = 0;
            LevelGeneration.LG_NavInfo navInfo = zone.NavInfo;
            if (navInfo != null) number = navInfo.Number;
            zones.Add(new SessionMarkZoneInfo(number, zone.Alias, zone.AliasName, zone.ID, DimensionIndex(zone), zone.IDinLayer));
        }
        return zones;
    }

    /// <summary>
    /// Guarded read of a zone's dimension. A zone can momentarily lack one while it streams
    /// or resets, so failure folds to the unknown sentinel rather than into a dimension-0
    /// label.
    /// </summary>
    internal static int DimensionIndex(LevelGeneration.LG_Zone zone)
    {
        if (zone == null) return -1;
        // Prefers the zone's Dimension object. A null Dimension or any exception falls through to
        // the zone's own DimensionIndex, and -1 results only when that read also throws.
        try { if (zone.Dimension != null) return (int)zone.Dimension.DimensionIndex; } catch (Exception) { }
        try { return (int)zone.DimensionIndex; } catch (Exception) { return -1; }
    }

    /// <summary>
    /// Dimension the engine stamps on a course node, falling back to the node's zone; null
    /// folds to the unknown sentinel.
    /// </summary>
    internal static int DimensionIndex(AIGraph.AIG_CourseNode node)
    {
        if (node != null)
        {
            // An exception or a missing m_dimension falls back to the node's zone; a null m_zone
            // then yields -1 through the zone overload.
            try { if (node.m_dimension != null) return (int)node.m_dimension.DimensionIndex; } catch (Exception) { }
            return DimensionIndex(node.m_zone);
        }
        return -1;
    }

    /// <summary>
    /// Results are cleared first, so a null target zone leaves the caller with an empty list rather
    /// than stale targets.
    /// </summary>
    internal static void Scan(in SessionMarkPlan plan, LevelGeneration.LG_Zone targetZone, int targetDimension, bool crossZone, System.Collections.Generic.List<SessionMarkTarget> results)
    {
        results.Clear();
        if (targetZone == null)
            return;

        // Hosting runs before the marker snapshot is taken, so the sweep's work is in place by the
        // time markers are read.
        EnsureSessionMarkHosts();

        int targetZoneNumber = DisplayNumber(targetZone);
        // Stays 0 if reading the target zone's ID throws; sameZone comparisons then only hold for
        // zones whose ID is also 0.
        int targetZoneId = 0;
        try { targetZoneId = targetZone.ID; } catch (System.Exception) { }

        System.Collections.Generic.List<ItemMarkerBase> markers = ItemMarkerManager.SnapshotMarkers();
        for (int i = 0; i < markers.Count; i++)
        {
            ItemMarkerBase marker = markers[i];
            if (marker == null)
                continue;
            // Exceptions from one marker are swallowed, so a broken marker drops only its own
            // target and the loop continues.
            try
            {
                // Any marker with an item source takes the item path; every other marker is tried
                // as a facility.
                if (marker.SessionMarkItemSource != null)
                    CollectItem(in plan, targetZone, targetZoneNumber, targetZoneId, targetDimension, crossZone, marker, results);
                else
                    CollectFacility(in plan, targetZoneNumber, targetZoneId, targetDimension, crossZone, marker, results);
            }
            catch (Exception) { }
        }
    }

    // ------------------------------------------------------------------ hosting

    internal static bool SceneReady => SceneIndex.SweptThisLevel;

    internal static void WarmupStep()
    {
        // Warmup stops once this level has been swept. It advances with finish false, while the scan
        // path passes true.
        if (!SceneReady)
            SceneIndex.Advance(CreateSweep, finish: false);
    }

    /// <summary>
    /// BeginCommand runs on every scan before the sweep decision. When NeedsSweep declines for the
    /// current live state, the skip is recorded and hosting is left as is; otherwise the sweep is
    /// driven with finish true.
    /// </summary>
    private static void EnsureSessionMarkHosts()
    {
        bool live = IsLevelLive();
        SceneIndex.BeginCommand();
        if (!SceneIndex.NeedsSweep(live))
        {
            SceneIndex.NoteSkippedSweep();
            return;
        }
        SceneIndex.Advance(CreateSweep, finish: true);
    }

    /// <summary>
    /// Types are hosted in this fixed order. Because the enumeration is lazy, FindObjectsOfType for
    /// a type runs only when the sweep reaches it.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(int Total, int Hosted)> SweepScene()
    {
        foreach (var hosted in HostAll<LevelGeneration.ItemInLevel, ItemInLevel_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_ComputerTerminal, LG_ComputerTerminal_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LG_HSU, LG_HSU_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_BulkheadDoorController_Core, LG_BulkheadDoorController_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_PowerGenerator_Core, LG_PowerGenerator_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_ResourceContainer_Storage, LG_ResourceContainer_Storage_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_WeakDoor, LG_WeakDoor_Marker>())
            yield return hosted;
        foreach (var hosted in HostAll<LevelGeneration.LG_SecurityDoor, LG_SecurityDoor_Marker>())
            yield return hosted;
    }

    /// <summary>
    /// Hosts a marker on every scene instance of one type, a bounded batch per step. The first
    /// step only gathers the instances; a security door that already carries a locks marker is
    /// left alone.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<(int Total, int Hosted)> HostAll<TInstance, TMarker>()
        where TInstance : UnityEngine.Component
        where TMarker : ItemMarkerBase
    {
        // Instances are gathered once per type; instances created after this call are not seen
        // until a later sweep.
        TInstance[] instances = UnityEngine.Object.FindObjectsOfType<TInstance>();
        // The gather costs a step of its own. The default tuple reports (0, 0), so no hosting is
        // counted for it.
        yield return default;
        if (instances == null)
            yield break;

        // Each batch yields (instances examined, markers added). With 50 instances the yields are
        // (24, h1), (24, h2) and (2, h3).
        for (int start = 0; start < instances.Length; start += HostsPerWarmupFrame)
        {
            int hosted = 0;
            int end = Math.Min(start + HostsPerWarmupFrame, instances.Length);
            for (int i = start; i < end; i++)
            {
                TInstance instance = instances[i];
                // On the security-door pass, doors already carrying a locks marker are skipped.
                // They still count in the batch Total but never in Hosted.
                if (instance != null
                    && typeof(TMarker) == typeof(LG_SecurityDoor_Marker)
                    && instance.GetComponent<LG_SecurityDoor_Locks_Marker>() != null)
                    continue;
                if (Host<TMarker>(instance))
                    hosted++;
            }
            yield return (end - start, hosted);
        }
    }

    /// <summary>
    /// Only InLevel and ExpeditionSuccess count as live. Any exception while reading the game state
    /// reads as not live.
    /// </summary>
    private static bool IsLevelLive()
    {
        try
        {
            eGameStateName state = GameStateManager.CurrentStateName;
            return state == eGameStateName.InLevel || state == eGameStateName.ExpeditionSuccess;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when a new marker was added and accepted its host. An existing marker or a
    /// known unhostable ID returns false without noting anything new.
    /// </summary>
    private static bool Host<TMarker>(UnityEngine.Component instance) where TMarker : ItemMarkerBase
    {
        if (instance == null)
            return false;
        try
        {
            // An instance that already carries this marker type is not given a second one, which
            // keeps repeated sweeps from stacking components.
            if (instance.GetComponent<TMarker>() != null)
                return false;

            int instanceId = InstanceIdOf(instance);
            if (Unhostable.Contains(instanceId))
                return false;

            var marker = instance.gameObject.AddComponent<TMarker>();
            marker.SetupNavMarker(instance);
            // The refusal is checked after setup. The instance ID is noted so later sweeps stop at
            // the Unhostable check before adding another component.
            if (marker.SessionMarkHostRefused)
            {
                Unhostable.Note(instanceId);
                return false;
            }
            return true;
        }
        catch (Exception)
        {
            // A throw anywhere in hosting also marks the instance unhostable, using the same
            // guarded ID read.
            Unhostable.Note(InstanceIdOf(instance));
            return false;
        }
    }

    private static int InstanceIdOf(UnityEngine.Component instance)
    {
        // Yields 0 for a null instance or when reading the ID throws.
        try { return instance != null ? instance.GetInstanceID() : 0; }
        catch (Exception) { return 0; }
    }

    // ------------------------------------------------------------------ collection

    private static void CollectItem(in SessionMarkPlan plan, LevelGeneration.LG_Zone targetZone, int targetZoneNumber, int targetZoneId, int targetDimension, bool crossZone, ItemMarkerBase marker, System.Collections.Generic.List<SessionMarkTarget> results)
    {
        // The item path runs in this order: eligibility, classification, placement node, zone and
        // dimension proof, display filter, identity, and finally the target.
        LevelGeneration.ItemInLevel item = marker.SessionMarkItemSource;
        if (item == null || !marker.SessionMarkEligible)
            return;

        var terminalItem = TerminalItemOf(marker);
        SessionMarkItemFacts facts = ReadFacts(item, terminalItem != null ? terminalItem.TerminalItemKey : null);
        // Classify returns null for items outside every session-mark category, and those markers
        // add no target.
        SessionMarkCategory? category = SessionMarkFilters.Classify(in facts);
        if (category == null)
            return;

        SessionMarkTargetKind kind = KindOf(category.Value);

        SessionMarkNodeSource source;
        // The source reports which step of the placement chain supplied the node;
        // IdentifiedForSharing weighs it below.
        var node = PlacementNodeOf(item, terminalItem, out source);
        var markerZone = node != null ? node.m_zone : null;
        bool hasZone = node != null && markerZone != null;
        bool sameZone = hasZone && markerZone.ID == targetZoneId;
        // Floor-location text is consulted only when no zone is known. It can prove the target
        // zone but never disprove a known one.
        bool provenZone = SessionMarkSelection.ProvenZone(hasZone, sameZone, !hasZone && FloorLocationProvesZone(terminalItem, targetZoneNumber));

        int candidateDimension = node != null ? DimensionIndex(node) : -1;
        // Set only for a known zone other than the target where both dimensions are non-negative
        // and differ. Target 0 against candidate 1 gives true; a candidate of -1 gives false.
        bool crossesDimension = hasZone && !sameZone && targetDimension >= 0 && candidateDimension >= 0 && candidateDimension != targetDimension;

        // Items pass null for the facility kind slot, while facilities pass null for the
        // archetype.
        var candidate = new SessionMarkSelection.SessionMarkCandidate(kind, facts.Key, facts.PublicName, facts.Archetype, null, crossZone, provenZone, crossesDimension);
        if (!SessionMarkSelection.IsDisplayed(in plan, candidate))
            return;

        ulong keyHash;
        int slot;
        ulong instance;
        // Expected kind stays None here, so Identify may try every identity route, including the
        // pickup identity.
        var identityKind = Identify(item, in facts, out keyHash, out slot, out instance);
        bool identified = SessionMarkItemPlacement.IdentifiedForSharing(source, markerZone != null, identityKind);
        // Item targets are always built with CrossZone false. The crossZone flag only reached the
        // display filter above.
        results.Add(BuildTarget(marker, kind, node, targetZone, targetZoneNumber, targetZoneId, targetDimension, keyHash, slot, instance, identityKind, false, identified));
    }

    private static void CollectFacility(in SessionMarkPlan plan, int targetZoneNumber, int targetZoneId, int targetDimension, bool crossZone, ItemMarkerBase marker, System.Collections.Generic.List<SessionMarkTarget> results)
    {
        SessionMarkTargetKind kind;
        // The kind comes from the marker's type name and facility kind; markers no kind maps to
        // are not facilities and add no target.
        if (!SessionMarkSelection.TryFacilityKindFor(marker.GetType().Name, marker.SessionMarkFacilityKind, out kind))
            return;

        // The marker's own course node is preferred, and the area node is used only when it has
        // none.
        var node = marker.CourseNode;
        if (node == null)
            node = SessionMarkFacilityNode.AreaOf(marker);
        var markerZone = node != null ? node.m_zone : null;
        bool hasZone = markerZone != null;
        bool sameZone = hasZone && markerZone.ID == targetZoneId;
        bool provenZone = SessionMarkSelection.ProvenZone(hasZone, sameZone, !hasZone && FloorLocationProvesZone(TerminalItemOf(marker), targetZoneNumber));

        int candidateDimension = node != null ? DimensionIndex(node) : -1;
        bool crossesDimension = hasZone && !sameZone && targetDimension >= 0 && candidateDimension >= 0 && candidateDimension != targetDimension;

        FacilityText(marker, out var key, out var title);
        var candidate = new SessionMarkSelection.SessionMarkCandidate(kind, key, title, null, marker.SessionMarkFacilityKind, crossZone, provenZone, crossesDimension);
        if (!SessionMarkSelection.IsDisplayed(in plan, candidate))
            return;

        // The hash is taken from the key and title, with no archetype. TryFacilityKey derives the
        // same hash during matching.
        ulong keyHash = SessionMarkKeys.HashFirst(key, title, null);
        ulong instance = 0UL;
        var identityKind = SessionMarkIdentityKind.None;
        // PlacedBlock identity needs a known zone and a non-zero key hash. Otherwise the position
        // hash is still stored as instance, but the identity kind stays None.
        if (hasZone && keyHash != 0UL && TryFacilityIdentity(marker, out var placedInstance))
        {
            instance = placedInstance;
            identityKind = SessionMarkIdentityKind.PlacedBlock;
        }
        else
            TryFacilityIdentity(marker, out instance);
        bool identified = SessionMarkSelection.IdentifiedForSharing(hasZone, identityKind);

        // No target zone is passed, so a facility without a node falls to an unknown dimension in
        // BuildTarget. Facilities never carry a slot, hence -1.
        results.Add(BuildTarget(marker, kind, node, null, targetZoneNumber, targetZoneId, targetDimension, keyHash, -1, instance, identityKind, crossZone, identified));
    }

    /// <summary>
    /// Zone number and zone ID fall back to the target's values when the node has no zone.
    /// </summary>
    private static SessionMarkTarget BuildTarget(ItemMarkerBase marker, SessionMarkTargetKind kind, AIGraph.AIG_CourseNode node, LevelGeneration.LG_Zone targetZone, int targetZoneNumber, int targetZoneId, int targetDimension, ulong keyHash, int slot, ulong instance, SessionMarkIdentityKind identityKind, bool crossZone, bool identified)
    {
        var zone = node != null ? node.m_zone : null;
        // An unknown (negative) dimension is neither this island's nor another's. It stays in
        // the browser but must not be movable: travelling decides same-island from the caller's
        // own dimension, and that decision needs a non-negative target.
        int dimension = node != null ? DimensionIndex(node) : DimensionIndex(targetZone);
        // Identified needs three things: the caller's flag, a known own dimension, and
        // CanTravelWithNode for the node's presence and ID. A facility with no node has dimension
        // -1, stores targetDimension for display, and is never Identified.
        return new SessionMarkTarget
        {
            Data = new SessionMarkItem(
                zone != null ? DisplayNumber(zone) : targetZoneNumber,
                zone != null ? zone.ID : targetZoneId,
                node != null ? node.NodeID : 0,
                dimension >= 0 ? dimension : targetDimension,
                keyHash, slot, instance, identityKind),
            Kind = kind,
            Marker = marker,
            CrossZone = crossZone,
            Identified = identified
                && dimension >= 0
                && SessionMarkItemPlacement.CanTravelWithNode(node != null, node != null ? node.NodeID : 0),
        };
    }

    // ------------------------------------------------------------------ resolution

    private static LevelGeneration.LG_GenericTerminalItem TerminalItemOf(ItemMarkerBase marker)
    {
        // The marker's declared terminal item wins. Otherwise its children are searched, inactive
        // ones included, and a throw gives null.
        if (marker == null)
            return null;
        var terminalItem = marker.SessionMarkTerminalItem;
        if (terminalItem != null)
            return terminalItem;
        try { return marker.GetComponentInChildren<LevelGeneration.LG_GenericTerminalItem>(true); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Used by matching, which needs the node but not which step of the chain supplied it.
    /// </summary>
    private static AIGraph.AIG_CourseNode PlacementNodeOf(LevelGeneration.ItemInLevel item, LevelGeneration.LG_GenericTerminalItem terminalItem)
        => PlacementNodeOf(item, terminalItem, out _);

    private static AIGraph.AIG_CourseNode PlacementNodeOf(LevelGeneration.ItemInLevel item, LevelGeneration.LG_GenericTerminalItem terminalItem, out SessionMarkNodeSource source)
    {
        // All four candidate nodes are read up front, and Choose picks one by presence alone.
        AIGraph.AIG_CourseNode own = ItemNode(item);
        AIGraph.AIG_CourseNode terminal = terminalItem != null ? TerminalNode(terminalItem) : null;
        AIGraph.AIG_CourseNode container = ContainerNode(item);
        AIGraph.AIG_CourseNode area = SessionMarkFacilityNode.AreaOf(item);

        source = SessionMarkItemPlacement.Choose(own != null, terminal != null, container != null, area != null);
        switch (source)
        {
            case SessionMarkNodeSource.Own:
                return own;
            case SessionMarkNodeSource.Terminal:
                return terminal;
            case SessionMarkNodeSource.Container:
                return container;
            case SessionMarkNodeSource.Area:
                return area;
        }

        // Reached only when Choose names none of the four sources. The pickup sync state is the
        // last resort, and source is changed only if it yields a node.
        var pickupState = PickupStateNode(item);
        if (pickupState != null)
            source = SessionMarkNodeSource.PickupState;
        return pickupState;
    }

    /// <summary>
    /// Gives a node only while the pickup reports PlacedInLevel and its placement node resolves;
    /// any other status, such as a carried item, gives null.
    /// </summary>
    private static AIGraph.AIG_CourseNode PickupStateNode(LevelGeneration.ItemInLevel item)
    {
        try
        {
            var sync = item.internalSync;
            if (sync == null)
                return null;
            var state = sync.GetCurrentState();
            return state.status == LevelGeneration.ePickupItemStatus.PlacedInLevel && state.placement.node.TryGet(out AIGraph.AIG_CourseNode node) ? node : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A guarded read of the item's own course node; a null item or a throw gives null.
    /// </summary>
    private static AIGraph.AIG_CourseNode ItemNode(LevelGeneration.ItemInLevel item)
    {
        if (item == null)
            return null;
        try { return item.CourseNode; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A guarded read of the terminal item's spawn node; a throw gives null.
    /// </summary>
    private static AIGraph.AIG_CourseNode TerminalNode(LevelGeneration.LG_GenericTerminalItem terminalItem)
    {
        try { return terminalItem.SpawnNode; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Spawn node of the storage container holding the item, when the container is shown to
    /// own it from the item's transform and storage slot.
    /// </summary>
    private static AIGraph.AIG_CourseNode ContainerNode(LevelGeneration.ItemInLevel item)
    {
        if (item == null)
            return null;
        try
        {
            LevelGeneration.LG_ResourceContainer_Storage container = item.container;
            if (container == null)
                return null;
            var itemTransform = item.transform;
            if (itemTransform == null)
                return null;
            // True when the item's transform or one of its first five ancestors is the container's
            // transform.
            var selfOrAncestor = IsSelfOrAncestor(itemTransform, container.transform);
            bool hasSlot = SlotOrdinal(item, container) != -1;
            // Container presence is passed as true because a null container has already returned.
            if (!SessionMarkItemPlacement.ContainerOwns(true, selfOrAncestor, hasSlot))
                return null;
            // A container without a core yields null instead of throwing.
            return container.m_core?.SpawnNode;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Whether the terminal item's floor location names the target zone's number.
    /// </summary>
    private static bool FloorLocationProvesZone(LevelGeneration.LG_GenericTerminalItem terminalItem, int targetZoneNumber)
    {
        // A zone number of 0 or less means the number is unknown, so it can prove nothing.
        if (terminalItem == null || targetZoneNumber <= 0)
            return false;
        try { return SessionMarkSelection.FloorLocationNamesZone(terminalItem.FloorItemLocation, targetZoneNumber); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Every category other than ResourcePack and Consumable maps to KeyItem.
    /// </summary>
    private static SessionMarkTargetKind KindOf(SessionMarkCategory category) =>
        category switch
        {
            SessionMarkCategory.ResourcePack => SessionMarkTargetKind.ResourcePack,
            SessionMarkCategory.Consumable => SessionMarkTargetKind.Consumable,
            _ => SessionMarkTargetKind.KeyItem,
        };

    /// <summary>
    /// The key hash always comes first from the facts. The expected kind lets matching recompute
    /// the identity by the same route that produced the stored record.
    /// </summary>
    internal static SessionMarkIdentityKind Identify(LevelGeneration.ItemInLevel item, in SessionMarkItemFacts facts, out ulong keyHash, out int slot, out ulong instance, SessionMarkIdentityKind expected = SessionMarkIdentityKind.None)
    {
        keyHash = SessionMarkKeys.HashFirst(facts.Key, facts.PublicName, facts.Archetype);
        slot = -1;
        instance = 0UL;
        if (item == null)
            return SessionMarkIdentityKind.None;

        if (expected == SessionMarkIdentityKind.Replicator)
        {
            // Replicator matching reads only the replicator key; a zero key gives None.
            instance = ReplicatorKey(item);
            return instance != 0UL ? SessionMarkIdentityKind.Replicator : SessionMarkIdentityKind.None;
        }

        if (expected == SessionMarkIdentityKind.PickupReplicator)
        {
            // The pickup route also replaces keyHash with the pickup key.
            if (!TryPickupIdentity(item, out keyHash, out instance))
                return SessionMarkIdentityKind.None;
            return SessionMarkIdentityKind.PickupReplicator;
        }

        // A storage slot is valid only when its container has its own location key.
        LevelGeneration.LG_ResourceContainer_Storage container = null;
        try { container = item.container; } catch (Exception) { container = null; }
        bool hasContainer = container != null;
        int slotOrdinal = hasContainer ? SlotOrdinal(item, container) : -1;
        ulong containerIdentity = hasContainer ? ContainerIdentity(container) : 0UL;
        // A slot counts only when both the slot ordinal and the container's position hash are
        // known.
        bool validSlot = slotOrdinal >= 0 && containerIdentity != 0UL;
        // The replicator key is read only when there is no valid slot, so a slotted item is never
        // identified by network key.
        ulong exactNetworkKey = validSlot ? 0UL : ReplicatorKey(item);

        // The pickup identity is tried only with no expected kind and no slot or replicator key.
        // It takes precedence over position and local ordinals.
        if (expected == SessionMarkIdentityKind.None && !validSlot && exactNetworkKey == 0UL && TryPickupIdentity(item, out var pickupKey, out var pickupInstance))
        {
            keyHash = pickupKey;
            instance = pickupInstance;
            return SessionMarkIdentityKind.PickupReplicator;
        }

        ulong positionIdentity = PositionIdentity(item);
        int localOrdinal = -1;
        // A local ordinal is computed only for container items with no valid slot and no
        // replicator key, and a one-time warning is logged.
        if (hasContainer && !validSlot && exactNetworkKey == 0UL)
        {
            WarnUnresolvedSlotOrdinal();
            localOrdinal = LocalOrdinal(container, item);
        }
        return SessionMarkInstanceIdentity.Decide(hasContainer, slotOrdinal, containerIdentity, exactNetworkKey, positionIdentity, localOrdinal, out slot, out instance);
    }

    /// <summary>
    /// The item's ordinal among the local container's residents; `-1` when it cannot be read.
    /// </summary>
    private static int LocalOrdinal(LevelGeneration.LG_ResourceContainer_Storage container, LevelGeneration.ItemInLevel item)
    {
        try
        {
            // The ordinal is keyed by the native handles of the container and the item; either
            // handle is 0 when unavailable.
            return LocalOrdinals.OrdinalFor(HandleOf(container), HandleOf(item));
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Native object handle as the session key; zero when the object or its handle is unavailable.
    /// </summary>
    private static ulong HandleOf(UnityEngine.Object instance)
    {
        if (instance == null)
            return 0UL;
        try
        {
            IntPtr handle = instance.Pointer;
            // The unchecked cast keeps a pointer with the high bit set from throwing; it wraps
            // into a large ulong instead.
            return unchecked((ulong)handle.ToInt64());
        }
        catch (Exception)
        {
            return 0UL;
        }
    }

    // ------------------------------------------------------------------ NavMarker facilities

    /// <summary>
    /// Facility key from its kind name, or else its terminal key and title; false when it
    /// hashes to zero.
    /// </summary>
    internal static bool TryFacilityKey(ItemMarkerBase marker, out string key, out string title, out ulong keyHash)
    {
        // Shares FacilityText with collection, so the hash during matching equals the one computed
        // when the target was built.
        FacilityText(marker, out key, out title);
        keyHash = SessionMarkKeys.HashFirst(key, title, null);
        return keyHash != 0UL;
    }

    /// <summary>
    /// Without a facility kind, the key is the terminal item's key and the title is the marker's
    /// title text. A null marker gives null for both.
    /// </summary>
    internal static void FacilityText(ItemMarkerBase marker, out string key, out string title)
    {
        // A recognised facility kind serves as both key and title.
        string name = marker != null ? marker.SessionMarkFacilityKind : null;
        if (name != null)
        {
            key = name;
            title = name;
            return;
        }
        var terminalItem = TerminalItemOf(marker);
        key = terminalItem != null ? terminalItem.TerminalItemKey : null;
        title = marker != null ? marker.SessionMarkTitleText : null;
    }

    /// <summary>
    /// Instance is the position hash of the marker's transform. It returns false when there is no
    /// transform, the read throws, or the hash is zero.
    /// </summary>
    private static bool TryFacilityIdentity(ItemMarkerBase marker, out ulong instance)
    {
        instance = 0UL;
        try
        {
            var transform = marker != null ? marker.transform : null;
            if (transform == null)
                return false;
            UnityEngine.Vector3 position = transform.position;
            instance = SessionMarkKeys.CombinePosition(position.x, position.y, position.z);
            return instance != 0UL;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// A supplied snapshot lets several resolutions share one marker list instead of taking a new
    /// snapshot for each call.
    /// </summary>
    internal static bool TryResolve(in SessionMarkItem data, out ItemMarkerBase marker, System.Collections.Generic.List<ItemMarkerBase> snapshot = null)
    {
        marker = null;
        System.Collections.Generic.List<ItemMarkerBase> markers = snapshot ?? ItemMarkerManager.SnapshotMarkers();
        int uniqueMatches = 0;
        for (int i = 0; i < markers.Count; i++)
        {
            ItemMarkerBase candidate = markers[i];
            if (candidate == null)
                continue;
            try
            {
                // Each candidate is matched by the same item or facility split that Scan uses, and
                // a candidate that throws is skipped.
                bool matches = candidate.SessionMarkItemSource != null ? MatchesItem(candidate, in data) : MatchesFacility(candidate, in data);
                if (!matches)
                    continue;
                uniqueMatches++;
                // The running count is checked after every match. Once ExactlyOne rejects it, the
                // method returns false with marker null, so an ambiguous record resolves to
                // nothing rather than to the first hit.
                if (!SessionMarkMatch.ExactlyOne(uniqueMatches))
                {
                    marker = null;
                    return false;
                }
                marker = candidate;
            }
            catch (Exception) { }
        }
        return marker != null;
    }

    private static bool MatchesItem(ItemMarkerBase candidate, in SessionMarkItem data)
    {
        if (!candidate.SessionMarkEligible)
            return false;
        var item = candidate.SessionMarkItemSource;
        if (item == null)
            return false;

        var terminalItem = TerminalItemOf(candidate);
        var node = PlacementNodeOf(item, terminalItem);
        var zone = node != null ? node.m_zone : null;
        int nodeId = node != null ? node.NodeID : 0;
        // A stored node ID of 0 disables the node filter. Otherwise a candidate on another node is
        // rejected before identity is computed.
        if (data.NodeId != 0 && nodeId != data.NodeId)
            return false;

        SessionMarkItemFacts facts = ReadFacts(item, terminalItem != null ? terminalItem.TerminalItemKey : null);
        // The record's identity kind is passed as expected, so the identity is rebuilt by the
        // route the record used.
        var identityKind = Identify(item, in facts, out var keyHash, out var slot, out var instance, data.Kind);
        bool hasZone = zone != null;
        return SessionMarkMatch.Accepts(in data, new SessionMarkMatchFacts(true, node != null, nodeId, hasZone, hasZone ? zone.ID : 0, node != null ? DimensionIndex(node) : -1, keyHash, identityKind, slot, instance, FloorLocationProvesZone(terminalItem, data.ZoneNumber)));
    }

    /// <summary>
    /// Mirrors CollectFacility's node, key and identity steps so a recorded facility can be found
    /// again, and rejects candidates whose key hashes to zero.
    /// </summary>
    private static bool MatchesFacility(ItemMarkerBase candidate, in SessionMarkItem data)
    {
        var node = candidate.CourseNode;
        if (node == null)
            node = SessionMarkFacilityNode.AreaOf(candidate);
        var zone = node != null ? node.m_zone : null;
        if (!TryFacilityKey(candidate, out var key, out var title, out ulong keyHash))
            return false;

        var identityKind = SessionMarkIdentityKind.None;
        ulong instance = 0UL;
        // PlacedBlock identity requires both a node and its zone; otherwise the position hash is
        // kept with identity kind None.
        if (node != null && zone != null && TryFacilityIdentity(candidate, out var placedInstance))
        {
            instance = placedInstance;
            identityKind = SessionMarkIdentityKind.PlacedBlock;
        }
        else
            TryFacilityIdentity(candidate, out instance);

        bool hasZone = zone != null;
        return SessionMarkMatch.Accepts(in data, new SessionMarkMatchFacts(true, node != null, node != null ? node.NodeID : 0, hasZone, hasZone ? zone.ID : 0, node != null ? DimensionIndex(node) : -1, keyHash, identityKind, -1, instance, FloorLocationProvesZone(TerminalItemOf(candidate), data.ZoneNumber)));
    }

    // ------------------------------------------------------------------ facts

    internal static SessionMarkItemFacts ReadFacts(LevelGeneration.ItemInLevel item, string terminalKey)
    {
        // Each type test is guarded separately, so a failed cast only leaves its own flag false.
        bool consumable = false;
        bool resourcePack = false;
        bool keyItem = false;
        try { consumable = item.TryCast<ConsumablePickup_Core>() != null; } catch (Exception) { }
        try { resourcePack = item.TryCast<Gear.ResourcePackPickup>() != null; } catch (Exception) { }
        // Either a key-item or a carry-item pickup counts as a key item.
        try { keyItem = item.TryCast<KeyItemPickup_Core>() != null || item.TryCast<CarryItemPickup_Core>() != null; } catch (Exception) { }

        return new SessionMarkItemFacts(consumable, resourcePack, keyItem, terminalKey, SafeName(item, true), SafeName(item, false));
    }

    /// <summary>
    /// Returns null when the name read throws.
    /// </summary>
    private static string SafeName(LevelGeneration.ItemInLevel item, bool publicName)
    {
        try { return publicName ? item.PublicName : item.ArchetypeName; }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Which storage slot holds this item, packed from the slot's index and the align kind;
    /// `-1` when unknown.
    /// </summary>
    internal static int SlotOrdinal(LevelGeneration.ItemInLevel item, LevelGeneration.LG_ResourceContainer_Storage container)
    {
        // Slots are scanned in index order and align kinds in kind order, and the first align
        // transform that is the item's transform or one of its ancestors wins. An item under slot
        // 2's Consumable align gives Encode(2, 4).
        if (item == null || container == null)
            return -1;
        try
        {
            var slots = container.m_storageSlots;
            if (slots == null || slots.Length == 0)
                return -1;
            var itemTransform = item.transform;
            if (itemTransform == null)
                return -1;

            for (int i = 0; i < slots.Length; i++)
            {
                var slot = slots[i];
                if (slot == null)
                    continue;
                for (int kind = 0; kind < SessionMarkContainerSlot.AlignKinds; kind++)
                {
                    var align = AlignTransform(slot, kind);
                    if (align == null)
                        continue;
                    if (IsSelfOrAncestor(itemTransform, align))
                        return SessionMarkContainerSlot.Encode(i, kind);
                }
            }
        }
        catch (Exception) { }
        return -1;
    }

    /// <summary>
    /// The align transform of one storage kind; null for an unknown kind.
    /// </summary>
    private static UnityEngine.Transform AlignTransform(LevelGeneration.StorageSlot slot, int kind) =>
        kind switch
        {
            0 => slot.ResourcePack,
            1 => slot.CommoditySmall,
            2 => slot.CommodityMedium,
            3 => slot.CommodityLarge,
            4 => slot.Consumable,
            5 => slot.Keycard,
            6 => slot.Prop,
            _ => null,
        };

    /// <summary>Capped walk up the parent chain.</summary>
    private static bool IsSelfOrAncestor(UnityEngine.Transform transform, UnityEngine.Transform candidate)
    {
        // The walk stops at the depth cap or at the root, so a candidate more than five levels up
        // is not found.
        UnityEngine.Transform current = transform;
        for (int depth = 0; depth < MaxSlotAncestorDepth && current != null; current = current.parent, depth++)
        {
            if (current == candidate)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The flag is set before logging, so the message is written only once until
    /// ForgetPerLevelState re-arms it.
    /// </summary>
    private static void WarnUnresolvedSlotOrdinal()
    {
        if (!_slotUnresolvedLogged)
        {
            _slotUnresolvedLogged = true;
            Logs.LogWarning("A container item had no provable storage slot or usable replication identity, so its NB mark stayed local. This line is written once per session.");
        }
    }

    /// <summary>
    /// The container's position hash serves as its location key; 0 means no key and invalidates any
    /// slot.
    /// </summary>
    private static ulong ContainerIdentity(LevelGeneration.LG_ResourceContainer_Storage container)
    {
        if (container == null)
            return 0UL;
        try
        {
            UnityEngine.Vector3 position = container.transform.position;
            return SessionMarkKeys.CombinePosition(position.x, position.y, position.z);
        }
        catch (Exception) { return 0UL; }
    }

    /// <summary>
    /// Position hash of the item; a throw gives 0.
    /// </summary>
    private static ulong PositionIdentity(LevelGeneration.ItemInLevel item)
    {
        try
        {
            UnityEngine.Vector3 position = item.transform.position;
            return SessionMarkKeys.CombinePosition(position.x, position.y, position.z);
        }
        catch (Exception) { return 0UL; }
    }

    /// <summary>
    /// Yields 0 when the wrapper or replicator is missing or a read throws, and 0 means no network
    /// identity.
    /// </summary>
    private static ulong ReplicatorKey(LevelGeneration.ItemInLevel item)
    {
        try
        {
            var wrapper = item.ReplicationWrapper;
            if (wrapper == null)
                return 0UL;
            var replicator = wrapper.Replicator;
            return replicator != null ? unchecked((ulong)replicator.Key) : 0UL;
        }
        catch (Exception) { return 0UL; }
    }

    // ------------------------------------------------------------------ placement

    private static int DisplayNumber(LevelGeneration.LG_Zone zone)
    {
        try { return zone.NavInfo != null ? zone.NavInfo.Number : 0; }
        catch (Exception) { return 0; }
    }

    /// <summary>Local player's current zone node (null before a level is live).</summary>
    internal static AIGraph.AIG_CourseNode LocalNode()
    {
        // Yields null when there is no local agent or the read throws.
        try
        {
            var agent = Player.PlayerManager.GetLocalPlayerAgent();
            return agent != null ? agent.CourseNode : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Local player's current zone ID, or int.MinValue when unknown.</summary>
    internal static int LocalZoneId()
    {
        // int.MinValue marks an unknown zone rather than 0, because 0 is also the fallback zone ID
        // in Scan.
        try
        {
            var node = LocalNode();
            var zone = node != null ? node.m_zone : null;
            return zone != null ? zone.ID : int.MinValue;
        }
        catch (Exception) { return int.MinValue; }
    }

    // ------------------------------------------------------------------ session reset

    /// <summary>
    /// The scene cache's CURRENT state, for the level re-enter build decision.
    /// </summary>
    internal static SessionMarkSceneIndex CurrentSceneIndex => SceneIndex;

    /// <summary>
    /// Drops the local residency ordinals and the failed-host set and invalidates the scene
    /// sweep so hosting re-runs next look, so a re-entered level starts every structure from
    /// zero instead of inheriting the previous run's caches.
    /// </summary>
    internal static void ForgetPerLevelState()
    {
        // Ordinals, the unhostable set, the sweep state and the warning flag are all reset, so the
        // next scan or warmup hosts again from scratch.
        LocalOrdinals.Clear();
        Unhostable.Clear();
        SceneIndex.Invalidate();
        _slotUnresolvedLogged = false;
    }

    /// <summary>
    /// Invalidates only the sweep; ordinals and the unhostable set survive.
    /// </summary>
    internal static void InvalidateSceneSweep()
    {
        SceneIndex.Invalidate();
    }

}
