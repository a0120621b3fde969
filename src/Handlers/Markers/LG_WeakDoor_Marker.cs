/*
 * Marker for a weak door, whose visibility is set manually. After base setup it subscribes to the
 * door sync's state-change event; that event and each manual update both end in ApplyDoorStatus,
 * which asks SessionMarkVisibility whether the door shows, given the highlight and the door's
 * state. A failed read of the door state falls back to eDoorStatus.None, and OnDestroy removes the
 * subscription before base teardown.
 */
using System;
using AIGraph;
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;
using LevelGeneration;
using UnityEngine;
using Il2CppInterop.Runtime.Attributes;

namespace Solrelix.ItemMarker.Handlers.Markers
{
    public class LG_WeakDoor_Marker : ItemMarkerBase
    {
        /// <summary>
        /// The facility kind this marker serves.
        /// </summary>
        internal const string FacilityKind = "WEAKDOOR";

        private LG_WeakDoor m_door;
        /// <summary>
        /// The sync and the delegate are kept so OnDestroy can remove exactly the instance that was
        /// subscribed.
        /// </summary>
        private iLG_Door_Sync? m_doorSync;
        private Il2CppSystem.Action<pDoorState, bool>? m_doorStateHandler;

        public LG_WeakDoor_Marker(IntPtr ptr) : base(ptr) { }

        [HideFromIl2Cpp]
        public override void SetupNavMarker(Component comp)
        {
            m_door = comp.Cast<LG_WeakDoor>();

            m_markerColor = new Color(0.66f, 0.55f, 0.42f);
            m_markerVisibleUpdateMode = ItemMarkerVisibleUpdateModeType.Manual;
            m_markerStyle = eNavMarkerStyle.None;
            // The title is the facility kind, the same value SessionMarkFacilityKind returns.
            m_markerTitle = FacilityKind;

            m_markerShowPin = true;
            m_overridePlayerPing = false;

            base.SetupNavMarker(comp);

            // Wired after base setup so the marker already exists when the
            // first state change is applied.
            m_doorSync = m_door.m_sync;
            // A door without sync gets no subscription and relies on manual updates alone.
            if (m_doorSync != null)
            {
                m_doorStateHandler = new Action<pDoorState, bool>(OnDoorStateChange);
                m_doorSync.OnDoorStateChange += m_doorStateHandler;
            }
        }

        [HideFromIl2Cpp]
        internal override string SessionMarkFacilityKind => FacilityKind;

        [HideFromIl2Cpp]
        public override AIG_CourseNode CourseNode
        {
            get
            {
                try
                {
                    // Prefers the spawn node of the door's terminal item; a missing terminal or
                    // node, or an access that throws, falls through to
                    // SessionMarkFacilityNode.AreaOf.
                    var terminal = m_door != null ? m_door.m_terminalItem : null;
                    var node = terminal != null ? terminal.SpawnNode : null;
                    if (node != null) return node;
                }
                catch (Exception) { }

                return SessionMarkFacilityNode.AreaOf(this);
            }
        }

        [HideFromIl2Cpp]
        internal override bool SessionMarkUsable
        {
            get
            {
                try
                {
                    return StillBlocks();
                }
                catch (Exception)
                {
                    // An unreadable door state counts as still blocking, so the mark stays usable.
                    return true;
                }
            }
        }

        [HideFromIl2Cpp]
        protected override void OnManualUpdate()
        {
            // Drives the open/closed icon from the door's current state.
            RefreshSessionDisplay();
        }

        [HideFromIl2Cpp]
        private void OnDoorStateChange(pDoorState state, bool isRecall)
        {
            eDoorStatus status;
            try { status = state.status; }
            catch (Exception) { status = eDoorStatus.None; }
            // isRecall is ignored; recalled and live state changes take the same path.
            ApplyDoorStatus(status);
        }

        [HideFromIl2Cpp]
        private void RefreshSessionDisplay()
        {
            eDoorStatus status;
            try { status = CurrentStatus(); }
            catch (Exception) { status = eDoorStatus.None; }
            ApplyDoorStatus(status);
        }

        [HideFromIl2Cpp]
        private void ApplyDoorStatus(eDoorStatus status)
        {
            // Without a marker, before base setup has made one or after it is gone, the status is
            // ignored.
            if (m_marker == null) return;

            bool shows;
            try
            {
                shows = SessionMarkVisibility.SessionDoorShows(SessionMarkHighlighted,
                    SessionMarkFacilityDoor.StateOf(status));
            }
            catch (Exception)
            {
                shows = false; // fail safe: hide on error
            }

            AttemptInteract(
                shows ? eNavMarkerInteractionType.Show : eNavMarkerInteractionType.Hide);
        }

        [HideFromIl2Cpp]
        private eDoorStatus CurrentStatus()
        {
            // Reads through m_door.m_sync, not the cached field; a null here throws, and every
            // caller catches it.
            return m_door.m_sync.GetCurrentSyncState().status;
        }

        [HideFromIl2Cpp]
        private bool StillBlocks()
        {
            return SessionMarkVisibility.DoorBlocks(
                SessionMarkFacilityDoor.StateOf(CurrentStatus()));
        }

        [HideFromIl2Cpp]
        protected override void OnDevUpdate()
        {
            // While the force-visible timer has not yet passed Clock.Time, the marker is shown
            // whatever the door state.
            if (m_markerForceVisibleTimer >= Clock.Time)
            {
                AttemptInteract(eNavMarkerInteractionType.Show);
                return;
            }

            OnManualUpdate();
        }

        protected override void OnDestroy()
        {
            try
            {
                if (m_doorSync != null && m_doorStateHandler != null)
                {
                    m_doorSync.OnDoorStateChange -= m_doorStateHandler;
                }
            }
            catch (Exception) { }
            // Cleared even when the unsubscribe threw, so a second destroy does not try it again.
            m_doorStateHandler = null;
            m_doorSync = null;

            base.OnDestroy();
        }
    }
}
