using Il2CppInterop.Runtime.Injection;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers;
using Solrelix.ItemMarker.Handlers.Markers;
using Solrelix.ItemMarker.Managers;
using Solrelix.ItemMarker.SessionMarks;

namespace Solrelix.ItemMarker.Features;

/// <summary>
/// The marker feature: registers the marker types, loads the configured icon group and applies
/// queued icon-group and multiplier changes on the next frame.
/// </summary>
public sealed class ItemMarker : Feature
{
    private static string _configuredIconGroup;
    private static bool _iconGroupReloadPending;
    private static string _pendingIconGroup;

    public override string Name => "ItemMarker";

    /// <summary>The startup group; null is vanilla mode, where no icon group loads.</summary>
    public static void ConfigureIconGroup(string iconGroup) => _configuredIconGroup = iconGroup;

    public override void Init()
    {
        // Every marker type must be registered with Il2Cpp, base first, before a level adds one.
        ClassInjector.RegisterTypeInIl2Cpp<ItemMarkerBase>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_KeyedFacilityMarker>();
        ClassInjector.RegisterTypeInIl2Cpp<ItemInLevel_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_ComputerTerminal_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_HSU_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_BulkheadDoorController_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_PowerGenerator_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_ResourceContainer_Storage_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_WeakDoor_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_SecurityDoor_Marker>();
        ClassInjector.RegisterTypeInIl2Cpp<LG_SecurityDoor_Locks_Marker>();
        SessionMarkRuntime.Attach();
        IconManager.Init(_configuredIconGroup);
    }

    public static void RequestIconGroupReload(string iconGroup)
    {
        _pendingIconGroup = iconGroup;
        _iconGroupReloadPending = true;
    }

    public static void RequestMarkerVisualMultipliers(float opacityMultiplier, float iconScaleMultiplier) =>
        MarkerVisualPendingState.Request(opacityMultiplier, iconScaleMultiplier);

    /// <summary>
    /// IconManager releases the markers' custom icons before it loads the new group; live item
    /// markers then take the new group's icons, or the native ones.
    /// </summary>
    public static void ProcessPendingIconGroupReload()
    {
        if (!_iconGroupReloadPending)
            return;
        _iconGroupReloadPending = false;
        IconManager.Init(_pendingIconGroup);
        foreach (var marker in ItemMarkerManager.SnapshotMarkers())
            (marker as ItemInLevel_Marker)?.ApplyCustomIcon();
    }

    public static void ProcessPendingMarkerVisualMultipliers()
    {
        if (!MarkerVisualPendingState.TryTake(out var pending))
            return;
        MarkerVisualPolicy.Configure(pending.OpacityMultiplier, pending.IconScaleMultiplier);
        foreach (var marker in ItemMarkerManager.SnapshotMarkers())
            marker.ApplyVisuals();
    }
}
