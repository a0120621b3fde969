/*
 * Shared fixtures. Host loads the plug-in once per run on a temporary config folder and collects
 * its log lines. TestLevel builds zones, items, terminals, doors and a player out of GameObjects
 * and then enters the level. The expected order is: create zones, then place things in them,
 * optionally add the player, then call Enter. Dispose destroys what it tracked and returns to the
 * lobby. Parallel test runs are turned off because the local player and the game state live in
 * static host members that every test shares.
 */
using AIGraph;
using BepInEx;
using LevelGeneration;
using Player;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemMarker.Tests;

/// <summary>The plug-in, loaded once per test run as the loader does, on a fresh config folder.</summary>
internal static class Host
{
    internal static readonly List<string> Log = new();
    internal static readonly ItemMarkerProMax.Plugin Plugin;

    static Host()
    {
        // A fresh, uniquely named folder per run, so the config file is written from scratch.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "item-marker-tests-" + Guid.NewGuid().ToString("N"));
        Plugin = new ItemMarkerProMax.Plugin();
        // Subscribes before Load, so the lines written while loading are captured too.
        Plugin.Log.LogEvent += (_, e) => Log.Add(e.Data?.ToString());
        Plugin.Load();
    }

    internal static string ConfigPath => Plugin.Config.ConfigFilePath;

    /// <summary>Log lines written since <paramref name="from"/> (a previous Log.Count).</summary>
    internal static List<string> LinesSince(int from) => Log.Skip(from).ToList();
}

/// <summary>A small level built from the host stand-ins; disposing it destroys it.</summary>
internal sealed class TestLevel : IDisposable
{
    /// <summary>
    /// A single counter shared by all levels supplies zone IDs, positions, keys and replicator
    /// keys, so none repeat within a run.
    /// </summary>
    private static int s_ids;
    private readonly List<GameObject> _roots = new();

    public TestLevel()
    {
        _ = Host.Plugin;
        GameStateManager.DoChangeState(eGameStateName.Lobby);
    }

    public AIG_CourseNode Zone(int number)
    {
        var go = Track(new GameObject("zone" + number));
        var zone = go.AddComponent<LG_Zone>();
        zone.ID = ++s_ids;
        zone.NavInfo = new LG_NavInfo { Number = number };
        zone.Dimension = new Dimension();
        // Zones are 100 units apart along x; for example, zone 2 sits at x = 200.
        go.transform.position = new Vector3(100f * number, 0f, 0f);
        // The course node takes the zone's ID and dimension, so either can be found from the
        // other.
        var node = new AIG_CourseNode { m_zone = zone, NodeID = zone.ID, m_dimension = zone.Dimension };
        go.AddComponent<LG_Area>().m_courseNode = node;
        return node;
    }

    /// <summary>A component on a new object in the zone's area, with a terminal item child when a key is given.</summary>
    public T Place<T>(string name, AIG_CourseNode node, string key = null) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(node.m_zone.transform);
        // Each placed object sits 3 units further along x than the last; for example, a counter
        // value of 5 gives x = 15.
        go.transform.localPosition = new Vector3(3f * ++s_ids, 0f, 0f);
        if (key != null)
        {
            var child = new GameObject(name + " terminal item");
            child.transform.SetParent(go.transform);
            var terminalItem = child.AddComponent<LG_GenericTerminalItem>();
            terminalItem.TerminalItemKey = key;
            terminalItem.SpawnNode = node;
            // The location uses the ZONE_n form that the tests type after NB.
            terminalItem.FloorItemLocation = "ZONE_" + node.m_zone.NavInfo.Number;
        }
        return go.AddComponent<T>();
    }

    public T Item<T>(string key, AIG_CourseNode node) where T : ItemInLevel
    {
        var item = Place<T>(key, node, key);
        item.PublicName = key;
        item.CourseNode = node;
        // The item ID is 1000 plus the key's length, so AMMO_PACK_1 (11 characters) gets 1011, and
        // keys of equal length share an ID. The replicator key comes from the counter.
        item.pItemData = new pItemData { itemID = 1000u + (uint)key.Length, replicatorType = 1, replicatorKey = (ushort)++s_ids };
        return item;
    }

    public LG_ComputerTerminal Terminal(AIG_CourseNode node)
    {
        var terminal = Place<LG_ComputerTerminal>("terminal", node, "TERMINAL_" + ++s_ids);
        // Passing true also finds the terminal item on an inactive child.
        terminal.m_terminalItem = terminal.GetComponentInChildren<LG_GenericTerminalItem>(true);
        return terminal;
    }

    public LG_WeakDoor WeakDoor(AIG_CourseNode node, out LG_Door_Sync sync)
    {
        var door = Place<LG_WeakDoor>("weak door", node, "DOOR_" + ++s_ids);
        door.m_sync = sync = new LG_Door_Sync();
        // The sync is set to closed before Setup runs.
        sync.SetStatus(eDoorStatus.Closed);
        door.m_terminalItem = door.GetComponentInChildren<LG_GenericTerminalItem>(true);
        door.Setup();
        return door;
    }

    public PlayerAgent Player(AIG_CourseNode node)
    {
        // Reuses an existing local player; only a newly created one is tracked for destruction.
        var player = PlayerManager.LocalPlayerAgent ?? Track(new GameObject("player")).AddComponent<PlayerAgent>();
        PlayerManager.LocalPlayerAgent = player;
        player.CourseNode = node;
        player.transform.position = node.m_zone.transform.position;
        return player;
    }

    /// <summary>Enters the level and runs frames so that the warm-up hosts every marker.</summary>
    public void Enter()
    {
        GameStateManager.DoChangeState(eGameStateName.InLevel);
        FrameLoop.Run(1f);
    }

    /// <summary>
    /// Last picks the newest marker tracking the object when several were created for it.
    /// </summary>
    public static NavMarker MarkerOf(Component target) =>
        GuiManager.NavMarkerLayer.Markers.Last(marker => marker.m_trackingObj == target.gameObject);

    private GameObject Track(GameObject go)
    {
        _roots.Add(go);
        return go;
    }

    public void Dispose()
    {
        // Only zones and a new player are tracked; placed objects are parented to a zone's
        // transform, so they go with it.
        foreach (var go in _roots)
            UnityEngine.Object.Destroy(go);
        PlayerManager.LocalPlayerAgent = null;
        GameStateManager.DoChangeState(eGameStateName.Lobby);
        // Going back to the lobby and stepping a frame ends the level before the next test builds
        // its own.
        FrameLoop.Step(0.1f);
    }
}
