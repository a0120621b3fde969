// The host's part for the marker plug-in. The plug-in normally runs inside the host game, started by
// the BepInEx loader; neither exists here, so this console program does what they would do and no
// more: it points the config folder at a BepInEx-like folder (env IM_CONFIG_DIR, else
// BepInEx/config beside the output), joins the stand-in Steam session from the environment
// (STEAM_ID, STEAM_LOBBY, optional STEAM_LOBBY_DIR), creates the plug-in as the loader does
// (new Plugin(); Load()) and then builds a level with the host stand-ins (stubs/) from commands
// read from standard input, one per line, until EOF or `quit`. Blank lines and lines starting with
// # are ignored; a bad line prints one line `error: <what>` and the program goes on.
//
// Commands (objects get free-word names and are looked up by name):
//   zone <name> <number> [dimension]      zone with its course node and area (zone k sits at x = 100k)
//   player <zone>                         create or move the local player (carries the camera)
//   item <name> <kind> <key> <zone|container> [publicName]
//                                         kind: resource | consumable | key | carry | plain
//   terminal|hsu|bulkhead|generator|container <name> <zone>
//   secdoor <name> <zone> [puzzle|nokey]  security door (optional locks), then the game's setup calls
//   weakdoor <name> <zone>                weak door, then its setup call
//   state <eGameStateName>                GameStateManager.DoChangeState
//   frames <seconds>                      simulated frames at 30 fps
//   wait <seconds>                        real time: one frame every 33 ms
//   type <terminal> <text...>             terminal input; prints the lines it added
//   say <text...>                         chat line from the local player; prints chat: sent|not sent
//   open <container>                      the container's sync changes to Open
//   door <name> <eDoorStatus>             the door's sync status
//   capture | recall | reset              checkpoint store / checkpoint recall / session reset
//   cfg <section> <key> [value...]        edits the plug-in's cfg file on disk
//   markers                               lists the live nav markers
//   quit
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using AIGraph;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
string configDir = Environment.GetEnvironmentVariable("IM_CONFIG_DIR");
BepInEx.Paths.ConfigPath = string.IsNullOrEmpty(configDir) ? Path.Combine(AppContext.BaseDirectory, "BepInEx", "config") : configDir;
Steamworks.SteamLocalSession.JoinFromEnvironment();
var plugin = new ItemMarkerProMax.Plugin();
plugin.Load();

var names = new Dictionary<string, object>();
var counters = new Dictionary<string, int>();
PlayerAgent player = null;
MatchCollection words = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    words = Regex.Matches(line, @"\S+");
    if (words[0].Value == "quit") break;
    try { Run(words[0].Value); }
    catch (Bad bad) { Console.WriteLine("error: " + bad.Message); }
}
Steamworks.SteamLocalSession.Leave();

void Run(string command)
{
    switch (command)
    {
        case "zone":
        {
            string name = NewName(1);
            int number = Int(2, "zone number");
            int dimension = words.Count > 3 ? Int(3, "dimension") : 0;
            if (!Enum.IsDefined((eDimensionIndex)dimension))
                throw new Bad($"invalid dimension '{dimension}'");
            var go = new GameObject(name);
            var zone = go.AddComponent<LG_Zone>();
            zone.ID = Next("zone");
            zone.Alias = 0;
            zone.AliasName = "ZONE_" + number;
            zone.NavInfo = new LG_NavInfo { Number = number };
            zone.IDinLayer = number;
            zone.DimensionIndex = (eDimensionIndex)dimension;
            zone.Dimension = new Dimension { DimensionIndex = zone.DimensionIndex };
            go.transform.position = new Vector3(100f * zone.ID, 0f, 0f);
            var node = new AIG_CourseNode { NodeID = Next("node"), m_zone = zone, m_dimension = zone.Dimension };
            var area = new GameObject(name + ".area");
            area.transform.SetParent(go.transform);
            area.AddComponent<LG_Area>().m_courseNode = node;
            names[name] = new Zone(node, area.transform);
            break;
        }
        case "player":
        {
            var zone = Get<Zone>(1, "zone");
            if (player == null)
            {
                var go = new GameObject("player");
                player = go.AddComponent<PlayerAgent>();
                go.AddComponent<Camera>();
                PlayerManager.LocalPlayerAgent = player;
            }
            player.CourseNode = zone.Node;
            player.transform.position = zone.Area.position;
            break;
        }
        case "item": MakeItem(); break;
        case "terminal":
        {
            var (terminal, terminalItem) = Facility<LG_ComputerTerminal>("TERMINAL");
            terminal.m_terminalItem = terminalItem;
            break;
        }
        case "hsu": Facility<LG_HSU>("HSU"); break;
        case "bulkhead": Facility<LG_BulkheadDoorController_Core>("BULKHEAD_DC"); break;
        case "generator": Facility<LG_PowerGenerator_Core>("GENERATOR"); break;
        case "container":
        {
            string name = NewName(1);
            var zone = Get<Zone>(2, "zone");
            var go = Place(name, zone);
            var storage = go.AddComponent<LG_ResourceContainer_Storage>();
            storage.m_core = new LG_ResourceContainer_Core { SpawnNode = zone.Node };
            storage.m_storageSlots = new StorageSlot[3];
            for (int i = 0; i < 3; i++)
            {
                var align = new GameObject($"{name}.slot{i}").transform;
                align.SetParent(go.transform);
                align.localPosition = new Vector3(0.4f * i, 0.5f, 0f);
                storage.m_storageSlots[i] = new StorageSlot { ResourcePack = align };
            }
            go.AddComponent<LG_ResourceContainer_Sync>(); // its state starts Closed
            names[name] = storage;
            break;
        }
        case "secdoor":
        {
            string mode = words.Count > 3 ? words[3].Value : null;
            if (mode is not (null or "puzzle" or "nokey"))
                throw new Bad($"invalid lock '{mode}' (puzzle or nokey)");
            var (door, terminalItem) = Facility<LG_SecurityDoor>("SEC_DOOR");
            door.m_sync = ClosedSync();
            door.m_terminalItem = terminalItem;
            LG_SecurityDoor_Locks locks = null;
            if (mode != null)
            {
                locks = door.gameObject.AddComponent<LG_SecurityDoor_Locks>();
                locks.m_door = door;
                door.m_locksComp = locks;
            }
            door.Setup();
            if (mode == "puzzle") locks.SetupForChainedPuzzle();
            if (mode == "nokey") locks.SetupAsLockedNoKey();
            break;
        }
        case "weakdoor":
        {
            var (door, terminalItem) = Facility<LG_WeakDoor>("DOOR");
            door.m_sync = ClosedSync();
            door.m_terminalItem = terminalItem;
            door.Setup();
            break;
        }
        case "state": GameStateManager.DoChangeState(ParseEnum<eGameStateName>(1, "game state")); break;
        case "frames": FrameLoop.Run(Seconds(1)); break;
        case "wait":
        {
            float seconds = Seconds(1);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                FrameLoop.Step(1f / 30f);
                Thread.Sleep(33);
            }
            break;
        }
        case "type":
        {
            var terminal = Get<LG_ComputerTerminal>(1, "terminal");
            string text = Rest(2, "text");
            var output = terminal.m_command.m_outputLines;
            int before = output.Count;
            terminal.m_command.EvaluateInput(text);
            foreach (var added in output.Skip(before).ToList())
                Console.WriteLine($"{words[1].Value}> {added}");
            break;
        }
        case "say":
        {
            string text = Rest(1, "text");
            int before = PlayerChatManager.SentMessages.Count;
            PlayerChatManager.WantToSentTextMessage(PlayerManager.LocalPlayerAgent, text, null);
            Console.WriteLine(PlayerChatManager.SentMessages.Count > before ? "chat: sent" : "chat: not sent");
            break;
        }
        case "open":
        {
            var sync = Get<LG_ResourceContainer_Storage>(1, "container").GetComponent<LG_ResourceContainer_Sync>();
            sync.OnStateChange(sync.m_currentState, new pResourceContainerItemState { status = eResourceContainerStatus.Open }, false);
            break;
        }
        case "door":
        {
            string name = Arg(1, "door");
            var sync = names.GetValueOrDefault(name) switch
            {
                LG_SecurityDoor door => door.m_sync,
                LG_WeakDoor door => door.m_sync,
                _ => throw new Bad($"unknown door '{name}'"),
            };
            ((LG_Door_Sync)sync).SetStatus(ParseEnum<eDoorStatus>(2, "door status"));
            break;
        }
        case "capture": SNet_Capture.OnBufferCommand(new pBufferCommand { type = eBufferType.Checkpoint, operation = eBufferOperationType.Store }); break;
        case "recall":
            SNet_Capture.OnBufferCommand(new pBufferCommand { type = eBufferType.Checkpoint, operation = eBufferOperationType.Recall });
            SNet_SyncManager.OnRecallDone(eBufferType.Checkpoint);
            break;
        case "reset": SNet_SyncManager.OnResetSession(); break;
        case "cfg": EditConfig(Arg(1, "section"), Arg(2, "key"), words.Count > 3 ? Rest(3, "value") : ""); break;
        case "markers":
        {
            int count = 0;
            foreach (var marker in GuiManager.NavMarkerLayer.Markers)
            {
                if (marker.m_trackingObj == null) continue;
                count++;
                var sprite = marker.m_icon.sprite;
                var c = marker.m_color;
                Console.WriteLine($"{marker.m_trackingObj.name} visible={(marker.m_visible ? "true" : "false")} title={marker.m_titleText}"
                    + $" icon={(sprite != null ? sprite.name : "native")} colour={c.r:F2},{c.g:F2},{c.b:F2}"
                    + $" alpha={marker.m_alphaNormal:F2} scale={marker.m_iconHolder.localScale.x:F3}");
            }
            Console.WriteLine($"markers: {count}");
            break;
        }
        default: throw new Bad($"unknown command '{command}'");
    }
}

// item <name> <kind> <key> <zone|container> [publicName]
void MakeItem()
{
    string name = NewName(1);
    string kind = Arg(2, "kind");
    if (kind is not ("resource" or "consumable" or "key" or "carry" or "plain"))
        throw new Bad($"unknown item kind '{kind}' (resource, consumable, key, carry or plain)");
    string key = Arg(3, "key");
    string targetName = Arg(4, "zone or container");
    var target = names.GetValueOrDefault(targetName);
    var storage = target as LG_ResourceContainer_Storage;
    var node = target switch
    {
        Zone zone => zone.Node,
        LG_ResourceContainer_Storage container => container.m_core.SpawnNode,
        _ => throw new Bad($"unknown zone or container '{targetName}'"),
    };
    if (storage != null && storage.m_numberOfItems >= storage.m_storageSlots.Length)
        throw new Bad($"container '{targetName}' is full");

    GameObject go;
    if (storage == null) go = Place(name, (Zone)target);
    else (go = new GameObject(name)).transform.SetParent(storage.m_storageSlots[storage.m_numberOfItems++].ResourcePack);
    ItemInLevel item = kind switch
    {
        "resource" => go.AddComponent<Gear.ResourcePackPickup>(),
        "consumable" => go.AddComponent<ConsumablePickup_Core>(),
        "key" => go.AddComponent<KeyItemPickup_Core>(),
        "carry" => go.AddComponent<CarryItemPickup_Core>(),
        _ => go.AddComponent<ItemInLevel>(),
    };
    item.PublicName = words.Count > 5 ? Rest(5, "public name") : key;
    item.ArchetypeName = kind;
    item.CourseNode = node;
    item.container = storage;
    item.pItemData = new pItemData { itemID = ItemId(key), replicatorType = 1, replicatorKey = (ushort)Next("replicator") };
    var placed = new pPickupItemState { status = ePickupItemStatus.PlacedInLevel, placement = new pPickupPlacement { node = new pCourseNode { value = node } } };
    item.internalSync = new ItemPickupSync { m_currentState = placed };
    TerminalItem(go, key, node);
    names[name] = item;
}

// A facility placed in a zone, with a child terminal item keyed <prefix>_<running n>.
(T, LG_GenericTerminalItem) Facility<T>(string prefix) where T : Component
{
    string name = NewName(1);
    var zone = Get<Zone>(2, "zone");
    var go = Place(name, zone);
    var component = go.AddComponent<T>();
    names[name] = component;
    return (component, TerminalItem(go, prefix + "_" + Next(prefix), zone.Node));
}

// Objects in a zone hang under its area (the plug-in's area lookup) with a small spread.
GameObject Place(string name, Zone zone)
{
    var go = new GameObject(name);
    go.transform.SetParent(zone.Area);
    int n = zone.Placed++;
    go.transform.localPosition = new Vector3(3f + 2f * (n % 8), 0f, 2f * (n / 8));
    return go;
}

LG_GenericTerminalItem TerminalItem(GameObject owner, string key, AIG_CourseNode node)
{
    var terminalItem = new GameObject(owner.name + ".terminalItem").AddComponent<LG_GenericTerminalItem>();
    terminalItem.transform.SetParent(owner.transform);
    terminalItem.TerminalItemKey = key;
    terminalItem.SpawnNode = node;
    terminalItem.FloorItemLocation = "ZONE_" + node.m_zone.NavInfo.Number;
    return terminalItem;
}

LG_Door_Sync ClosedSync()
{
    var sync = new LG_Door_Sync();
    sync.SetStatus(eDoorStatus.Closed);
    return sync;
}

// Edits the cfg as a user saving it would: replaces `key = value` in [section] (case-insensitive),
// or appends the key to the section, creating the section at the end when needed.
void EditConfig(string section, string key, string value)
{
    string path = plugin.Config.ConfigFilePath;
    var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
    int start = lines.FindIndex(l => IsHeader(l) && l.Trim()[1..^1].Trim().Equals(section, StringComparison.OrdinalIgnoreCase));
    if (start < 0)
    {
        if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
        lines.AddRange([$"[{section}]", "", $"{key} = {value}"]);
    }
    else
    {
        int end = lines.FindIndex(start + 1, IsHeader) is int e and >= 0 ? e : lines.Count;
        int at = lines.FindIndex(start + 1, end - start - 1, l => KeyOf(l)?.Equals(key, StringComparison.OrdinalIgnoreCase) == true);
        if (at >= 0)
            lines[at] = $"{KeyOf(lines[at])} = {value}";
        else
        {
            while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
            lines.Insert(end, $"{key} = {value}");
        }
    }
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    File.WriteAllLines(path, lines);
    Console.WriteLine($"cfg: {section}.{key} = {value}");
}

static bool IsHeader(string l) => l.Trim() is { Length: >= 2 } t && t[0] == '[' && t[^1] == ']';

static string KeyOf(string l)
{
    string t = l.Trim();
    int eq = t.IndexOf('=');
    return t.StartsWith('#') || eq <= 0 ? null : t[..eq].Trim();
}

// A stable nonzero number per key (FNV-1a folded into 1..9999).
static uint ItemId(string key)
{
    uint hash = 2166136261;
    foreach (char ch in key) hash = (hash ^ ch) * 16777619;
    return hash % 9999 + 1;
}

int Next(string counter) => counters[counter] = counters.GetValueOrDefault(counter) + 1;

string Arg(int i, string what) => i < words.Count ? words[i].Value : throw new Bad("missing " + what);

// The rest of the line from word i on, spacing kept.
string Rest(int i, string what) => i < words.Count ? line[words[i].Index..] : throw new Bad("missing " + what);

string NewName(int i)
{
    string name = Arg(i, "name");
    return names.ContainsKey(name) ? throw new Bad($"name '{name}' is already used") : name;
}

T Get<T>(int i, string what) where T : class
{
    string name = Arg(i, what);
    return names.GetValueOrDefault(name) as T ?? throw new Bad($"unknown {what} '{name}'");
}

int Int(int i, string what)
{
    string word = Arg(i, what);
    return int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : throw new Bad($"invalid {what} '{word}'");
}

float Seconds(int i)
{
    string word = Arg(i, "seconds");
    bool ok = float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && float.IsFinite(value) && value >= 0f;
    return ok ? value : throw new Bad($"invalid seconds '{word}'");
}

T ParseEnum<T>(int i, string what) where T : struct, Enum
{
    string word = Arg(i, what);
    return char.IsLetter(word[0]) && Enum.TryParse(word, true, out T value) && Enum.IsDefined(value) ? value : throw new Bad($"invalid {what} '{word}'");
}

// A zone as the commands see it: its course node, its area (parent of placed objects), a count.
sealed class Zone(AIG_CourseNode node, Transform area)
{
    public AIG_CourseNode Node => node;
    public Transform Area => area;
    public int Placed;
}

sealed class Bad(string message) : Exception(message);
