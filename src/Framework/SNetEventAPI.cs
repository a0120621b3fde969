using HarmonyLib;
using System;
using SNetwork;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Public fan-out over SNetwork lifecycle events.
///
/// SNetwork exposes no event for a session being reset or for captured buffers
/// being recalled -- both are observable only by patching the methods that
/// perform them. Naming the patch is the legitimate way to hear them without
/// editing foreign code.
/// Consumers subscribe here rather than carrying their own SNetwork patches,
/// so a game update that renames one of these methods is corrected once,
/// in one place.
/// </summary>
public static class SNetEventAPI
{
    /// <summary>
    /// Fires after SNet_SyncManager.OnResetSession has returned, so observers see the state after
    /// the reset.
    /// </summary>
    public static event Action? OnResetSession;

    /// <summary>Fires once a captured buffer has been recalled.</summary>
    public static event Action<eBufferType>? OnRecallComplete;

    /// <summary>Fires for a locally-received SNetwork buffer command, before execution.</summary>
    /// <remarks>
    /// Callbacks run on SNetwork's command-receive path, so these events are only
    /// suitable for non-reentrant, low-allocation observers. An observer that must
    /// alter command flow should use Harmony directly.
    /// </remarks>
    public static event Action<pBufferCommand>? OnBufferCommand;

    internal static void RaiseResetSession() => Invoke(OnResetSession);

    internal static void RaiseRecallComplete(eBufferType bufferType) =>
        Invoke(OnRecallComplete, bufferType);

    internal static void RaiseBufferCommand(pBufferCommand command) =>
        Invoke(OnBufferCommand, command);

    /// <summary>
    /// Calls each subscriber on its own, so one that throws is logged and the rest still run.
    /// </summary>
    private static void Invoke(Delegate? callbacks, params object[] args)
    {
        if (callbacks == null)
        {
            return;
        }

        foreach (var callback in callbacks.GetInvocationList())
        {
            try
            {
                // DynamicInvoke wraps an observer's exception in TargetInvocationException, and
                // that wrapper is what gets logged.
                callback.DynamicInvoke(args);
            }
            catch (Exception ex)
            {
                Logs.LogException(ex);
            }
        }
    }
}

[HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnResetSession))]
internal static class SNetSyncManagerResetPatch
{
    /// <summary>
    /// A postfix runs only after the game's reset has finished.
    /// </summary>
    private static void Postfix() => SNetEventAPI.RaiseResetSession();
}

[HarmonyPatch(typeof(SNet_SyncManager), nameof(SNet_SyncManager.OnRecallDone))]
internal static class SNetSyncManagerRecallPatch
{
    private static void Postfix(eBufferType bufferType) => SNetEventAPI.RaiseRecallComplete(bufferType);
}

[HarmonyPatch(typeof(SNet_Capture), nameof(SNet_Capture.OnBufferCommand))]
internal static class SNetCaptureBufferCommandPatch
{
    /// <summary>
    /// A prefix returning void never skips the original, so observers always see the command before
    /// it executes.
    /// </summary>
    private static void Prefix(pBufferCommand command) => SNetEventAPI.RaiseBufferCommand(command);
}
