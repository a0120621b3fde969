// Stand-in for the host game's level types (LevelGeneration, AIGraph, Gear): zones, areas, doors, terminals, containers, items. Plain state, no game logic beyond what is listed.
using System.Runtime.CompilerServices;
using AIGraph;
using UnityEngine;

namespace LevelGeneration
{
    public enum eNavMarkerStyle { None, Vanilla, EnemyWarningAlways }

    public enum eNavMarkerInteractionType { Show, Hide }

    public enum eDimensionIndex { Reality, Dimension_1, Dimension_2 }

    public enum eDoorStatus
    {
        None, Closed, LockedMeleeObjective, LockedObjectiveStand, Closed_LockedWithNoKey, Closed_LockedWithWardenObjective,
        Closed_LockedWithBulkheadKey, Closed_LockedWithChainedPuzzle, Closed_LockedWithChainedPuzzle_Alarm,
        Closed_LockedWithChainedPuzzle_CommandArea, Locked_AwaitingPowerCell, ClosedBroken, GlueClosed, Open, OpenHSU,
        OpenWithConnectedDoor, Destroyed,
    }

    public enum eResourceContainerStatus { Closed, Open }

    public enum ePickupItemStatus { PlacedInLevel, PickedUp }

    public class Dimension : Il2CppSystem.Object
    {
        public eDimensionIndex DimensionIndex;
    }

    public class LG_NavInfo : Il2CppSystem.Object
    {
        public int Number;
    }

    public class LG_Zone : MonoBehaviour
    {
        public LG_NavInfo NavInfo;
        public int ID;
        public int Alias;
        public string AliasName;
        public int IDinLayer;
        public Dimension Dimension;
        public eDimensionIndex DimensionIndex;
    }

    public class LG_Area : MonoBehaviour
    {
        public AIG_CourseNode m_courseNode;
    }

    public interface iTerminalItem
    {
        AIG_CourseNode SpawnNode { get; }
    }

    // Il2Cpp "interfaces" are objects in the interop; these give the interface the same casts.
    public static class Il2CppInterfaceCasts
    {
        public static T Cast<T>(this iTerminalItem item) where T : class => (T)(object)item;

        public static T TryCast<T>(this iTerminalItem item) where T : class => item as T;
    }

    public class LG_GenericTerminalItem : MonoBehaviour, iTerminalItem
    {
        public string TerminalItemKey;
        public string FloorItemLocation;

        public AIG_CourseNode SpawnNode { get; set; }
    }

    public class LG_ComputerTerminal : MonoBehaviour
    {
        private LG_ComputerTerminalCommandInterpreter _command;

        public iTerminalItem m_terminalItem;

        public LG_ComputerTerminalCommandInterpreter m_command => _command ??= new LG_ComputerTerminalCommandInterpreter(this);
    }

    public class LG_ComputerTerminalCommandInterpreter : Il2CppSystem.Object
    {
        public LG_ComputerTerminal m_terminal;
        public readonly List<string> m_outputLines = new();

        public LG_ComputerTerminalCommandInterpreter(LG_ComputerTerminal terminal) => m_terminal = terminal;

        public void AddOutput(string line) => m_outputLines.Add(line);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EvaluateInput(string inputString) => AddOutput("'" + inputString + "' is not a valid command.");
    }

    public struct pDoorState
    {
        public eDoorStatus status;
    }

    public interface iLG_Door_Sync
    {
        Il2CppSystem.Action<pDoorState, bool> OnDoorStateChange { get; set; }

        pDoorState GetCurrentSyncState();
    }

    public class LG_Door_Sync : Il2CppSystem.Object, iLG_Door_Sync
    {
        private pDoorState _state;

        public Il2CppSystem.Action<pDoorState, bool> OnDoorStateChange { get; set; }

        public pDoorState GetCurrentSyncState() => _state;

        public void SetStatus(eDoorStatus status, bool isRecall = false)
        {
            _state.status = status;
            OnDoorStateChange?.Invoke(_state, isRecall);
        }
    }

    public class LG_WeakDoor : MonoBehaviour
    {
        public iLG_Door_Sync m_sync;
        public iTerminalItem m_terminalItem;
        public bool m_isSetup;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup() => m_isSetup = true;
    }

    public class LG_SecurityDoor : MonoBehaviour
    {
        public iLG_Door_Sync m_sync;
        public iTerminalItem m_terminalItem;
        public LG_SecurityDoor_Locks m_locksComp;
        public bool m_isSetup;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup() => m_isSetup = true;
    }

    public class LG_SecurityDoor_Locks : MonoBehaviour
    {
        public LG_SecurityDoor m_door;
        public bool m_isChainedPuzzle;
        public bool m_isLockedNoKey;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupForChainedPuzzle() => m_isChainedPuzzle = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupAsLockedNoKey() => m_isLockedNoKey = true;
    }

    public class LG_HSU : MonoBehaviour
    {
    }

    public class LG_BulkheadDoorController_Core : MonoBehaviour
    {
    }

    public class LG_PowerGenerator_Core : MonoBehaviour
    {
    }

    public interface iLG_ResourceContainer_Core
    {
        AIG_CourseNode SpawnNode { get; }
    }

    public class LG_ResourceContainer_Core : Il2CppSystem.Object, iLG_ResourceContainer_Core
    {
        public AIG_CourseNode SpawnNode { get; set; }
    }

    public class StorageSlot : Il2CppSystem.Object
    {
        public Transform ResourcePack, CommoditySmall, CommodityMedium, CommodityLarge, Consumable, Keycard, Prop;
    }

    public class LG_ResourceContainer_Storage : MonoBehaviour
    {
        public iLG_ResourceContainer_Core m_core;
        public int m_numberOfItems;
        public StorageSlot[] m_storageSlots;
    }

    public struct pResourceContainerItemState
    {
        public eResourceContainerStatus status;
    }

    public class LG_ResourceContainer_Sync : MonoBehaviour
    {
        public pResourceContainerItemState m_currentState;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStateChange(pResourceContainerItemState oldState, pResourceContainerItemState newState, bool isRecall) =>
            m_currentState = newState;
    }

    public struct pItemData
    {
        public uint itemID;
        public byte replicatorType;
        public ushort replicatorKey;
    }

    public struct pCourseNode
    {
        public AIG_CourseNode value;

        public bool TryGet(out AIG_CourseNode node)
        {
            node = value;
            return node != null;
        }
    }

    public struct pPickupPlacement
    {
        public pCourseNode node;
    }

    public struct pPickupItemState
    {
        public ePickupItemStatus status;
        public pPickupPlacement placement;
    }

    public class ItemPickupSync : Il2CppSystem.Object
    {
        public pPickupItemState m_currentState;

        public pPickupItemState GetCurrentState() => m_currentState;
    }

    public class ItemReplicator : Il2CppSystem.Object
    {
        public ushort Key;
    }

    public class ItemReplicationWrapper : Il2CppSystem.Object
    {
        public ItemReplicator Replicator;
    }

    public class ItemInLevel : MonoBehaviour
    {
        public string PublicName;
        public string ArchetypeName;
        public AIG_CourseNode CourseNode;
        public LG_ResourceContainer_Storage container;
        public pItemData pItemData;
        public ItemReplicationWrapper ReplicationWrapper;
        public ItemPickupSync internalSync;
    }
}

namespace AIGraph
{
    public class AIG_CourseNode : Il2CppSystem.Object
    {
        public LevelGeneration.LG_Zone m_zone;
        public int NodeID;
        public LevelGeneration.Dimension m_dimension;
    }
}

namespace Gear
{
    public class ResourcePackPickup : LevelGeneration.ItemInLevel
    {
    }
}
