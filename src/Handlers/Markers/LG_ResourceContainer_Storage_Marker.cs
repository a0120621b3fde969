/*
 * Marks resource container storage with a muted green "CONTAINER" marker whose visibility is
 * updated manually. It reports its facility kind, course node and item count to the session-mark
 * features. The course node comes from the container core's spawn node. If that node is missing or
 * reading it throws, SessionMarkFacilityNode.AreaOf(this) is used instead. The manual update in
 * this class only ever hides the marker.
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

public class LG_ResourceContainer_Storage_Marker(nint ptr) : ItemMarkerBase(ptr)
{
    internal const string FacilityKind = "CONTAINER";
    private LG_ResourceContainer_Storage m_storage;

    [HideFromIl2Cpp]
    public override void SetupNavMarker(Component comp)
    {
        m_storage = comp.Cast<LG_ResourceContainer_Storage>();
        m_markerColor = new Color(0.45f, 0.75f, 0.55f);
        m_markerVisibleUpdateMode = ItemMarkerVisibleUpdateModeType.Manual;
        m_markerStyle = eNavMarkerStyle.Vanilla;
        m_markerTitle = FacilityKind;
        m_markerShowPin = true;
        base.SetupNavMarker(comp);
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
                // m_storage stays null until SetupNavMarker has run, so the getter can be called
                // before setup and still reach the fallback.
                iLG_ResourceContainer_Core core = (m_storage != null) ? m_storage.m_core : null;
                AIG_CourseNode node = core?.SpawnNode;
                if (node != null)
                {
                    return node;
                }
            }
            catch (Exception)
            {
            }
            // This is reached both when no spawn node exists and when reading one threw an
            // exception that was swallowed above.
            return SessionMarkFacilityNode.AreaOf(this);
        }
    }

    [HideFromIl2Cpp]
    protected override void OnManualUpdate()
    {
        // The update never calls Show; an unhighlighted container is hidden on each manual update.
        if (!SessionMarkHighlighted)
        {
            AttemptInteract(eNavMarkerInteractionType.Hide);
        }
    }

    [HideFromIl2Cpp]
    internal int ItemCount
    {
        get
        {
            try
            {
                // Both a missing storage and a failed read return 0, so they look the same as an
                // empty container.
                return m_storage != null ? m_storage.m_numberOfItems : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
