/*
 * Builds small levels through TestLevel and checks the nav markers put on facilities: weak doors,
 * security doors, terminals, HSUs, generators and resource containers, along with the placement
 * diagnostics log. Each test owns a TestLevel in a using block, places objects into numbered
 * zones, calls Enter, and then drives frames with FrameLoop.Step or Run before reading the marker
 * through TestLevel.MarkerOf. Some asserts come straight after a door sync status change and
 * others only after a stepped frame. This shows which changes reach the marker at once and which
 * wait for the per-frame update.
 */
using LevelGeneration;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers.Markers;
using UnityEngine;
using Xunit;

namespace ItemMarker.Tests;

public class FacilityTests
{
    [Fact]
    public void AWeakDoorMarkerFollowsTheDoorStateWhileMarked()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var door = level.WeakDoor(zone, out var sync);
        level.Enter();
        var marker = TestLevel.MarkerOf(door);
        Assert.Equal("WEAKDOOR", marker.m_titleText);
        Assert.False(marker.m_visible);

        // Marking alone does not show the marker; it becomes visible only after the following
        // frame step.
        door.GetComponent<LG_WeakDoor_Marker>().SessionMarkHighlighted = true;
        FrameLoop.Step(0.1f);
        Assert.True(marker.m_visible);
        // Status changes reach the marker without a frame step: Open hides it, and GlueClosed
        // shows it again at once.
        sync.SetStatus(eDoorStatus.Open);
        Assert.False(marker.m_visible);
        sync.SetStatus(eDoorStatus.GlueClosed);
        Assert.True(marker.m_visible);
        // Destroyed is checked only after a step, and the door then stays hidden even though it is
        // still marked.
        sync.SetStatus(eDoorStatus.Destroyed);
        FrameLoop.Step(0.1f);
        Assert.False(marker.m_visible);
    }

    [Fact]
    public void ASecurityDoorWithLocksGetsOneMarkerOnTheSecurityBaseline()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var door = level.Place<LG_SecurityDoor>("security door", zone, "SEC_DOOR_1");
        door.m_sync = new LG_Door_Sync();
        var locks = door.gameObject.AddComponent<LG_SecurityDoor_Locks>();
        locks.m_door = door;
        door.m_locksComp = locks;
        door.Setup();
        // Setup on a door without configured locks attaches no marker yet.
        Assert.Null(door.GetComponent<LG_SecurityDoor_Marker>());
        locks.SetupForChainedPuzzle();
        locks.SetupAsLockedNoKey();
        level.Enter();

        // Both lock setups run, yet exactly one marker must exist across the door's whole
        // hierarchy.
        Assert.Single(door.gameObject.GetComponentsInChildren<LG_SecurityDoor_Marker>(true));
        var marker = TestLevel.MarkerOf(door);
        Assert.Equal("SECDOOR", marker.m_titleText);
        // The title's effective scale, title scale times holder scale, must land on the security
        // door baseline to three decimals.
        Assert.Equal(MarkerTitleGeometry.SecurityDoorHolderBaseline, marker.m_title.localScale.x * marker.m_iconHolder.localScale.x, 3);
    }

    [Fact]
    public void ATerminalMarkerShowsOnlyInTheLocalPlayersZone()
    {
        using var level = new TestLevel();
        var first = level.Zone(1);
        var second = level.Zone(2);
        var near = level.Terminal(first);
        var far = level.Terminal(second);
        level.Player(first);
        level.Enter();
        Assert.True(TestLevel.MarkerOf(near).m_visible);
        Assert.False(TestLevel.MarkerOf(far).m_visible);
        // A terminal's title is its terminal item key, not a fixed label.
        Assert.Equal(near.m_terminalItem.Cast<LG_GenericTerminalItem>().TerminalItemKey, TestLevel.MarkerOf(near).m_titleText);

        // Moving the player to the second zone swaps which terminal shows after one frame.
        level.Player(second);
        FrameLoop.Step(0.1f);
        Assert.False(TestLevel.MarkerOf(near).m_visible);
        Assert.True(TestLevel.MarkerOf(far).m_visible);
    }

    [Fact]
    public void FacilitiesAreHostedByTheWarmupAndShowInTheirZoneOrWhenMarked()
    {
        using var level = new TestLevel();
        var first = level.Zone(1);
        var second = level.Zone(2);
        var hsu = level.Place<LG_HSU>("hsu", first, "HSU_4");
        var generator = level.Place<LG_PowerGenerator_Core>("generator", second);
        var container = level.Place<LG_ResourceContainer_Storage>("container", first);
        level.Player(first);
        level.Enter();

        // The HSU is titled with its placed name, while the generator gets a fixed GENERATOR title
        // and stays hidden because the player is in the first zone.
        Assert.Equal("HSU_4", TestLevel.MarkerOf(hsu).m_titleText);
        Assert.True(TestLevel.MarkerOf(hsu).m_visible);
        Assert.Equal("GENERATOR", TestLevel.MarkerOf(generator).m_titleText);
        Assert.False(TestLevel.MarkerOf(generator).m_visible);
        // A container shows only while marked, wherever the player is.
        Assert.False(TestLevel.MarkerOf(container).m_visible);
        generator.GetComponent<LG_PowerGenerator_Marker>().SessionMarkHighlighted = true;
        container.GetComponent<LG_ResourceContainer_Storage_Marker>().SessionMarkHighlighted = true;
        FrameLoop.Step(0.1f);
        Assert.True(TestLevel.MarkerOf(generator).m_visible);
        Assert.True(TestLevel.MarkerOf(container).m_visible);
    }

    [Fact]
    public void PlacementDiagnosticsWriteBoundedLinesOnlyWhenOn()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_3", zone);
        // Only log lines written from this index on are examined, so earlier tests' output is
        // ignored.
        int from = Host.Log.Count;
        level.Enter();
        // Diagnostics are off by default, so entering the level writes no prefixed line.
        Assert.DoesNotContain(Host.LinesSince(from), line => line.StartsWith(MarkerPlacementDiagnostics.Prefix));

        try
        {
            MarkerPlacementDiagnostics.Configure(true);
            // Half a second of frames with the marker unchanged must yield exactly one line, not
            // one line per frame.
            FrameLoop.Run(0.5f);
            var lines = Host.LinesSince(from).Where(line => line.StartsWith(MarkerPlacementDiagnostics.Prefix)).ToList();
            var line = Assert.Single(lines);
            Assert.Contains("type=ItemInLevel_Marker name=AMMO_PACK_3", line);
            Assert.Contains("content=0.6875 drawMode=Simple anchor=simple", line);

            // Moving the item 2 units changes its placement, which must add a second line.
            ammo.transform.position += new Vector3(2f, 0f, 0f);
            FrameLoop.Run(0.5f);
            Assert.Equal(2, Host.LinesSince(from).Count(text => text.StartsWith(MarkerPlacementDiagnostics.Prefix)));
        }
        finally
        {
            // Diagnostics are configured through a static call, so the setting is reset even on
            // failure to keep other tests quiet.
            MarkerPlacementDiagnostics.Configure(false);
        }
    }
}
