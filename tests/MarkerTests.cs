/*
 * Checks item markers: icons chosen by item key from the configured icon group, opacity and scale
 * multipliers, shrinking near the camera, loading of icon groups with rejection of bad names, and
 * a group reload applied to live markers. The icon group is held in static IconManager state.
 * Tests that switch the group therefore restore IconGroupSelection.DefaultGroup in a finally
 * block.
 */
using LevelGeneration;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers.Markers;
using Solrelix.ItemMarker.Managers;
using UnityEngine;
using Xunit;

namespace ItemMarker.Tests;

public class MarkerTests
{
    /// <summary>
    /// This is the icon folder in the test output; one test moves a group folder within it and
    /// moves it back.
    /// </summary>
    private static readonly string Icons = Path.Combine(AppContext.BaseDirectory, "Assets", "icons");

    [Fact]
    public void AnItemCarriesTheGroupIconWithTheConfiguredOpacityAndScale()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        level.Player(zone);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_7", zone);
        var tool = level.Item<Gear.ResourcePackPickup>("TOOL_REFILL_8", zone);
        level.Enter();

        var marker = TestLevel.MarkerOf(ammo);
        Assert.True(marker.m_visible);
        Assert.Equal("AMMO_PACK_7", marker.m_titleText);
        // The sprite is named by the item's key without the numeric suffix of the item name.
        Assert.Equal("AMMO_PACK", marker.m_icon.sprite.name);
        // A width of 256 marks the default group's icon, unlike the root group's 128-wide one.
        Assert.Equal(256, marker.m_icon.sprite.texture.width);
        Assert.Equal("TOOL_REFILL", TestLevel.MarkerOf(tool).m_icon.sprite.name);
        // The cfg defaults: opacity 0.8 on the marker's own 0.9 / 0.4, icon scale 0.4 x 0.85.
        Assert.Equal(0.72f, marker.m_alphaNormal, 3);
        Assert.Equal(0.32f, marker.m_alphaAimed, 3);
        Assert.Equal(0.34f, marker.m_iconHolder.localScale.x, 3);
        // The title is counter-scaled back to the 0.4 holder baseline.
        Assert.Equal(0.4f, marker.m_title.localScale.x * marker.m_iconHolder.localScale.x, 3);
    }

    [Fact]
    public void ItemsThatClassifyAsNothingGetNoMarkerAndUnknownKeysKeepTheNativeIcon()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var prop = level.Item<ItemInLevel>("CRATE_3", zone);
        var key = level.Item<KeyItemPickup_Core>("KEY_RED_5", zone);
        level.Enter();

        // A plain ItemInLevel classifies as nothing, so no marker on the layer tracks it.
        Assert.DoesNotContain(GuiManager.NavMarkerLayer.Markers, marker => marker.m_trackingObj == prop.gameObject);
        // A key item does get a marker, but with no custom icon its sprite stays null.
        Assert.Null(TestLevel.MarkerOf(key).m_icon.sprite);
    }

    [Fact]
    public void NearTheCameraTheHolderStopsGrowingAndTheTitleKeepsItsWorldScale()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_1", zone);
        var player = level.Player(zone);
        player.gameObject.AddComponent<Camera>();
        // The camera sits 1 unit from the item, which puts it in the near-field range.
        player.transform.position = ammo.transform.position + new Vector3(1f, 0f, 0f);
        level.Enter();

        var marker = TestLevel.MarkerOf(ammo);
        float expected = 0.34f * NearFieldIconScale.Factor(1f, 30f, 0.4f);
        // The expected scale must fall below the normal 0.34, otherwise the test would not
        // exercise the shrinking at all.
        Assert.True(expected < 0.34f);
        Assert.Equal(expected, marker.m_iconHolder.localScale.x, 4);
        // The title is counter-scaled, so its effective scale stays at 0.4 while the holder
        // shrinks.
        Assert.Equal(0.4f, marker.m_title.localScale.x * marker.m_iconHolder.localScale.x, 3);
    }

    [Fact]
    public void IconGroupsLoadFromTheConfiguredFolderAndRefuseBadNames()
    {
        try
        {
            // A lower-case group name resolves to the Minecraft folder, and a lookup with
            // lower-case letters and a .png extension still finds the icon.
            IconManager.Init("minecraft");
            Assert.Equal("Minecraft", IconManager.CurrentGroup);
            Assert.True(IconManager.TryGetCustomIcon("tool_refill.png", out _));

            // An empty name selects the root group, whose icons are 128 pixels wide.
            IconManager.Init("");
            Assert.Equal(IconGroupSelection.RootGroupName, IconManager.CurrentGroup);
            Assert.True(IconManager.TryGetCustomIcon("AMMO_PACK", out var root));
            Assert.Equal(128, root.texture.width);

            // An unknown name and a name that tries to leave the icon folder are both refused with
            // the same warning.
            foreach (var bad in new[] { "NoSuchGroup", "../Minecraft" })
                AssertNoGroup(bad, "Unknown icon group");

            var moved = Path.Combine(Icons, "moved-away");
            // The group folder is moved away to make it missing and is moved back in finally, even
            // if the assert fails.
            Directory.Move(Path.Combine(Icons, "Helldivers2V2"), moved);
            try { AssertNoGroup("Helldivers2V2", "is missing"); }
            finally { Directory.Move(moved, Path.Combine(Icons, "Helldivers2V2")); }

            AssertNoGroup(null, "No [Icons] IconGroup is configured");
        }
        finally
        {
            IconManager.Init(IconGroupSelection.DefaultGroup);
        }
    }

    /// <summary>
    /// Each refused name must clear the current group, leave no icon to find, and log exactly one
    /// matching warning.
    /// </summary>
    private static void AssertNoGroup(string group, string warning)
    {
        int from = Host.Log.Count;
        IconManager.Init(group);
        Assert.Null(IconManager.CurrentGroup);
        Assert.False(IconManager.TryGetCustomIcon("AMMO_PACK", out _));
        Assert.Single(Host.LinesSince(from), line => line.Contains(warning));
    }

    [Fact]
    public void AnIconReloadDetachesTheOldSpritesAndLiveMarkersTakeTheNewGroup()
    {
        using var level = new TestLevel();
        var zone = level.Zone(1);
        var ammo = level.Item<Gear.ResourcePackPickup>("AMMO_PACK_2", zone);
        level.Enter();
        var marker = TestLevel.MarkerOf(ammo);
        var before = marker.m_icon.sprite;

        try
        {
            // The reload is only requested here and is applied on the next frame step.
            Solrelix.ItemMarker.Features.ItemMarker.RequestIconGroupReload("Minecraft");
            FrameLoop.Step(0.1f);
            // The old sprite reference is not null in C#, so the Unity == operator is used; it is
            // true only because the old sprite was destroyed.
            Assert.True(before == null);
            Assert.True(IconManager.TryGetCustomIcon("AMMO_PACK", out var minecraft));
            Assert.Same(minecraft, marker.m_icon.sprite);
            // After the swap no marker may still hold a released icon.
            Assert.Empty(ItemInLevel_Marker.UnreleasedIconMarkerInstanceIds);

            // An unknown group leaves live markers without any sprite rather than keeping the old
            // icon.
            Solrelix.ItemMarker.Features.ItemMarker.RequestIconGroupReload("NoSuchGroup");
            FrameLoop.Step(0.1f);
            Assert.Null(marker.m_icon.sprite);
        }
        finally
        {
            Solrelix.ItemMarker.Features.ItemMarker.RequestIconGroupReload(IconGroupSelection.DefaultGroup);
            FrameLoop.Step(0.1f);
        }
    }
}
