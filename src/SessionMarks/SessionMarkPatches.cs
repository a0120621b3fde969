/*
 * Hooks terminal input, chat sending and resource container state changes into SessionMarkRuntime.
 * When a runtime handler returns true, the prefix returns false and Harmony skips the game's own
 * method, so the runtime consumes that input. The container postfix runs after the game's handler,
 * and only for the Open status.
 */
namespace Solrelix.ItemMarker.SessionMarks;

[HarmonyLib.HarmonyPatch(typeof(LevelGeneration.LG_ComputerTerminalCommandInterpreter), nameof(LevelGeneration.LG_ComputerTerminalCommandInterpreter.EvaluateInput))]
internal static class SessionMarkTerminalInputPatch
{
    private static bool Prefix(
        LevelGeneration.LG_ComputerTerminalCommandInterpreter __instance,
        string inputString)
    {
        // Negated because a false prefix result stops the original EvaluateInput, so handled input
        // never reaches the terminal's normal commands.
        return !SessionMarkRuntime.TryHandleTerminal(__instance, inputString);
    }
}

[HarmonyLib.HarmonyPatch(typeof(PlayerChatManager), nameof(PlayerChatManager.WantToSentTextMessage))]
internal static class SessionMarkChatCommandPatch
{
    private static bool Prefix(Player.PlayerAgent fromPlayer, string message, Player.PlayerAgent toPlayer)
    {
        // Same rule here: a message the runtime handles is not passed on to the game's chat
        // sending.
        return !SessionMarkRuntime.TryHandleChat(fromPlayer, message, toPlayer);
    }
}

[HarmonyLib.HarmonyPatch(typeof(LevelGeneration.LG_ResourceContainer_Sync), nameof(LevelGeneration.LG_ResourceContainer_Sync.OnStateChange))]
internal static class SessionMarkContainerOpenPatch
{
    private static void Postfix(
        LevelGeneration.LG_ResourceContainer_Sync __instance,
        LevelGeneration.pResourceContainerItemState newState)
    {
        if (newState.status == LevelGeneration.eResourceContainerStatus.Open)
        {
            SessionMarkRuntime.OnContainerChanged(__instance);
        }
    }
}

internal sealed class SessionMarkTarget
{
    internal Framework.SessionMarkItem Data;
    internal Handlers.ItemMarkerBase Marker;
    internal bool CrossZone;
    internal bool Identified;
    internal Framework.SessionMarkTargetKind Kind;
}
