/*
 * Puts a green, zone-scoped marker on a computer terminal and titles it with the terminal item's
 * key. It also gives every collider under the terminal that has no PlayerPingTarget a new one with
 * the always-visible warning style. During dev updates the marker is shown while the force-visible
 * timer runs. Otherwise it is shown only when the local player's course node is in the same zone
 * as the marker's own course node.
 */
using AIGraph;
using Solrelix.ItemMarker.Features;
using Il2CppInterop.Runtime.Attributes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using LevelGeneration;
using Player;
using Collider = UnityEngine.Collider;
using Object = UnityEngine.Object;

namespace Solrelix.ItemMarker.Handlers.Markers;

public class LG_ComputerTerminal_Marker(nint ptr) : ItemMarkerBase(ptr)
{
    private LG_ComputerTerminal m_terminal;

    [HideFromIl2Cpp]
    public override void SetupNavMarker(Component comp)
    {
        m_marker = GuiManager.NavMarkerLayer.PrepareGenericMarker(comp.gameObject);
        m_markerColor = Color.green;
        m_markerVisibleUpdateMode = ItemMarkerVisibleUpdateModeType.Zone;
        m_terminal = comp.Cast<LG_ComputerTerminal>();
        // The terminal's item is cast to the generic terminal type so that its TerminalItemKey can
        // serve as the marker title.
        m_terminalItem = m_terminal.m_terminalItem.Cast<LG_GenericTerminalItem>();
        m_markerTitle = m_terminalItem.TerminalItemKey;
        m_markerStyle = eNavMarkerStyle.EnemyWarningAlways;
        m_markerAlwaysShowTitle = true;
        m_markerAlwaysShowDistance = true;
        m_markerShowPin = true;
        // Passing true includes colliders on inactive children, so parts that are disabled at
        // setup still become pingable.
        foreach (Collider collider in comp.GetComponentsInChildren<Collider>(true))
        {
            // A collider that already has a PlayerPingTarget is left alone, so its existing ping
            // style is not overwritten.
            if (collider.GetComponent<PlayerPingTarget>() == null)
            {
                collider.gameObject.AddComponent<PlayerPingTarget>().m_pingTargetStyle = eNavMarkerStyle.EnemyWarningAlways;
            }
        }
        base.SetupNavMarker(comp);
    }

    [HideFromIl2Cpp]
    protected override void OnDevUpdate()
    {
        // While the timer still holds a time at or after Clock.Time, the marker stays shown
        // whatever zone the player is in.
        if (m_markerForceVisibleTimer >= Clock.Time)
        {
            AttemptInteract(eNavMarkerInteractionType.Show);
            return;
        }
        PlayerAgent localPlayerAgent = LocalPlayerAgent;
        // The zone is null when there is no local player or the player has no course node, and in
        // that case the marker is hidden.
        LG_Zone zone = (localPlayerAgent != null) ? localPlayerAgent.CourseNode?.m_zone : null;
        if (zone == null)
        {
            AttemptInteract(eNavMarkerInteractionType.Hide);
            return;
        }
        // Zones are matched by ID; for example, a player in zone 3 shows this marker only if its
        // node's zone also has ID 3.
        if (CourseNode.m_zone.ID == zone.ID)
        {
            AttemptInteract(eNavMarkerInteractionType.Show);
            return;
        }
        AttemptInteract(eNavMarkerInteractionType.Hide);
    }
}
