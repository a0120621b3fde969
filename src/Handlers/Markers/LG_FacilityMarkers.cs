using Il2CppInterop.Runtime.Attributes;
using LevelGeneration;

namespace Solrelix.ItemMarker.Handlers.Markers;

/// <summary>
/// A facility titled with the key of its terminal item (or a fixed name without one), shown in the
/// local player's zone or while session-marked.
/// </summary>
public abstract class LG_KeyedFacilityMarker(nint ptr) : ItemMarkerBase(ptr)
{
    [HideFromIl2Cpp]
    protected abstract string FallbackTitle { get; }

    [HideFromIl2Cpp]
    protected abstract Color FacilityColor { get; }

    [HideFromIl2Cpp]
    public override void SetupNavMarker(Component comp)
    {
        m_terminalItem = comp.GetComponentInChildren<LG_GenericTerminalItem>(true);
        m_markerTitle = m_terminalItem != null ? m_terminalItem.TerminalItemKey : FallbackTitle;
        m_markerColor = FacilityColor;
        m_markerShowPin = true;
        base.SetupNavMarker(comp);
    }
}

public class LG_HSU_Marker(nint ptr) : LG_KeyedFacilityMarker(ptr)
{
    protected override string FallbackTitle => "HSU";
    protected override Color FacilityColor => new(0.55f, 0.8f, 0.95f);
}

public class LG_BulkheadDoorController_Marker(nint ptr) : LG_KeyedFacilityMarker(ptr)
{
    protected override string FallbackTitle => "BULKHEAD_DC";
    protected override Color FacilityColor => new(0.95f, 0.6f, 0.25f);
}

public class LG_PowerGenerator_Marker(nint ptr) : LG_KeyedFacilityMarker(ptr)
{
    protected override string FallbackTitle => "GENERATOR";
    protected override Color FacilityColor => new(0.95f, 0.85f, 0.3f);
}

/// <summary>
/// Names a security door's locks as a session-mark target. The door's own marker is the
/// LG_SecurityDoor_Marker that the lock hooks set up against the locks.
/// </summary>
public class LG_SecurityDoor_Locks_Marker(nint ptr) : ItemMarkerBase(ptr)
{
}
