// Stand-in for the host game's SNetwork layer: buffer/session hooks and the SNet facade, derived from the local Steam stand-in session.
using System.Runtime.CompilerServices;
using Steamworks;

namespace SNetwork
{
    public enum eBufferType { Checkpoint, RestartLevel }

    public enum eBufferOperationType { Store, Recall }

    public enum SNet_CoreType { OFFLINE, ONLINE }

    public struct pBufferCommand
    {
        public eBufferType type;
        public eBufferOperationType operation;
    }

    public class SNet_Capture : Il2CppSystem.Object
    {
        public static pBufferCommand LastCommand;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnBufferCommand(pBufferCommand command) => LastCommand = command;
    }

    public class SNet_SyncManager : Il2CppSystem.Object
    {
        public static int ResetCount;
        public static eBufferType LastRecall;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnResetSession() => ResetCount++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnRecallDone(eBufferType bufferType) => LastRecall = bufferType;
    }

    public class SNet_Core_STEAM : Il2CppSystem.Object
    {
        public static int SessionRequests;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnP2PSessionRequest(P2PSessionRequest_t request) => SessionRequests++;
    }

    public class SNet_LobbyIdentifier : Il2CppSystem.Object
    {
        public ulong ID;
    }

    public class SNet_Lobby : Il2CppSystem.Object
    {
        public SNet_LobbyIdentifier Identifier;
    }

    public class SNet_Player : Il2CppSystem.Object
    {
        public ulong Lookup;
        public bool IsBot;
    }

    public class SNet_SessionHub : Il2CppSystem.Object
    {
        public List<SNet_Player> PlayersInSession =>
            SteamLocalSession.Members().Select(id => new SNet_Player { Lookup = id }).ToList();
    }

    public static class SNet
    {
        public static bool IsInLobby => SteamLocalSession.InLobby;

        public static SNet_CoreType CoreType => SteamLocalSession.InLobby ? SNet_CoreType.ONLINE : SNet_CoreType.OFFLINE;

        public static SNet_Lobby Lobby =>
            SteamLocalSession.InLobby ? new SNet_Lobby { Identifier = new SNet_LobbyIdentifier { ID = SteamLocalSession.LobbyId } } : null;

        public static SNet_Player LocalPlayer => SteamLocalSession.SteamId != 0 ? new SNet_Player { Lookup = SteamLocalSession.SteamId } : null;

        public static SNet_SessionHub SessionHub => SteamLocalSession.InLobby ? new SNet_SessionHub() : null;
    }
}
