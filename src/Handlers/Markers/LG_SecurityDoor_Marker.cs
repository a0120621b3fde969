/*
 * Marks a security door with a grey-blue "SECDOOR" marker. The door is found either through a
 * locks component or from the component itself, and the marker destroys itself when neither gives
 * a door. After base setup it subscribes to the door sync's state-change event. Event callbacks,
 * manual updates and dev updates all go through ApplyDoorStatus. That method asks
 * SessionMarkVisibility whether to show the door, based on the highlight flag and the mapped door
 * state. SessionMarkUsable reports whether the door still blocks. OnDestroy removes the stored
 * handler.
 */
using AIGraph;
using Solrelix.ItemMarker.Features;
using Solrelix.ItemMarker.Framework;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using Collider = UnityEngine.Collider;
using Object = UnityEngine.Object;

namespace Solrelix.ItemMarker.Handlers.Markers;

public class LG_SecurityDoor_Marker(nint ptr) : ItemMarkerBase(ptr)
{
    internal const string FacilityKind = "SECDOOR";

    private LG_SecurityDoor m_door;
    private LG_SecurityDoor_Locks m_locks;
    private iLG_Door_Sync m_doorSync;
    private Il2CppSystem.Action<pDoorState, bool> m_doorStateHandler;

    [HideFromIl2Cpp]
    public override void SetupNavMarker(Component comp)
    {
        // TryCast yields null for a component of another type, so the locks component is tried
        // first and the door type second.
        m_locks = comp.TryCast<LG_SecurityDoor_Locks>();
        m_door = m_locks != null ? m_locks.m_door : comp.TryCast<LG_SecurityDoor>();
        if (m_door == null)
        {
            // Returning straight after Destroy skips base setup and the event subscription for a
            // component with no door.
            Destroy(this);
            return;
        }
        m_markerColor = new Color(0.55f, 0.62f, 0.72f);
        m_markerVisibleUpdateMode = ItemMarkerVisibleUpdateModeType.Manual;
        m_markerStyle = eNavMarkerStyle.Vanilla;
        m_markerTitle = FacilityKind;
        m_markerShowPin = true;
        m_overridePlayerPing = false;
        base.SetupNavMarker(comp);
        m_doorSync = m_door.m_sync;
        if (m_doorSync != null)
        {
            // The handler is kept in a field so that OnDestroy can remove the exact delegate
            // instance that was added.
            m_doorStateHandler = new System.Action<pDoorState, bool>(OnDoorStateChange);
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
                iTerminalItem terminal = m_door != null ? m_door.m_terminalItem : null;
                AIG_CourseNode node = terminal != null ? terminal.SpawnNode : null;
                if (node != null)
                {
                    return node;
                }
            }
            catch (Exception)
            {
            }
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
                // A door whose status cannot be read counts as still blocking, so the marker stays
                // usable.
                return StillBlocks();
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    [HideFromIl2Cpp]
    protected override void OnManualUpdate()
    {
        RefreshSessionDisplay();
    }

    [HideFromIl2Cpp]
    private void OnDoorStateChange(pDoorState state, bool isRecall)
    {
        eDoorStatus status;
        try
        {
            // A status read that fails becomes eDoorStatus.None, which still passes through the
            // normal visibility decision.
            status = state.status;
        }
        catch (Exception)
        {
            status = eDoorStatus.None;
        }
        ApplyDoorStatus(status);
    }

    [HideFromIl2Cpp]
    private void RefreshSessionDisplay()
    {
        eDoorStatus status;
        try
        {
            status = CurrentStatus();
        }
        catch (Exception)
        {
            status = eDoorStatus.None;
        }
        ApplyDoorStatus(status);
    }

    [HideFromIl2Cpp]
    private void ApplyDoorStatus(eDoorStatus status)
    {
        // Callbacks that arrive while no marker exists change nothing.
        if (m_marker == null)
        {
            return;
        }
        bool show;
        try
        {
            show = SessionMarkVisibility.SessionDoorShows(SessionMarkHighlighted, SessionMarkFacilityDoor.StateOf(status));
        }
        catch (Exception)
        {
            // If the visibility check throws, the marker is hidden.
            show = false;
        }
        AttemptInteract(show ? eNavMarkerInteractionType.Show : eNavMarkerInteractionType.Hide);
    }

    [HideFromIl2Cpp]
    private eDoorStatus CurrentStatus()
    {
        // This reads through m_door.m_sync rather than the cached field and throws if either is
        // null; every caller catches that.
        return m_door.m_sync.GetCurrentSyncState().status;
    }

    [HideFromIl2Cpp]
    private bool StillBlocks()
    {
        return SessionMarkVisibility.DoorBlocks(SessionMarkFacilityDoor.StateOf(CurrentStatus()));
    }

    [HideFromIl2Cpp]
    protected override void OnDevUpdate()
    {
        if (m_markerForceVisibleTimer >= Clock.Time)
        {
            AttemptInteract(eNavMarkerInteractionType.Show);
            return;
        }
        // Once the force-visible timer has expired, dev mode uses the same status-driven display
        // as a manual update.
        OnManualUpdate();
    }

    protected override void OnDestroy()
    {
        try
        {
            // The subscription is removed only if one was made during setup; errors while
            // unsubscribing are ignored so that base cleanup still runs.
            if (m_doorSync != null && m_doorStateHandler != null)
            {
                m_doorSync.OnDoorStateChange -= m_doorStateHandler;
            }
        }
        catch (Exception)
        {
        }
        // The references are cleared after unsubscribing so that a repeated destroy finds nothing
        // to remove.
        m_doorStateHandler = null;
        m_doorSync = null;
        base.OnDestroy();
    }
}
