/*
 * Publishes game-state transitions: a Harmony patch around GameStateManager.DoChangeState records
 * the state before the change and raises OnGameStateChanged afterwards with both states.
 */
using System;
using HarmonyLib;

namespace Solrelix.ItemMarker.Framework;

public static class GameEventAPI
{
    public static event Action<eGameStateName, eGameStateName> OnGameStateChanged;

    internal static void RaiseGameStateChanged(eGameStateName previous, eGameStateName next)
    {
        // Copying the event first keeps the handler list stable if handlers subscribe or
        // unsubscribe during the call.
        Action<eGameStateName, eGameStateName> handlers = OnGameStateChanged;
        if (handlers is null) return;

        // Each handler runs separately, so one that throws is logged and the rest still run.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<eGameStateName, eGameStateName>)handler)(previous, next);
            }
            catch (Exception exception)
            {
                Logs.LogException(exception);
            }
        }
    }
}

[HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
internal static class GameStateManagerChangePatch
{
    /// <summary>
    /// Captures the state being left, which the postfix raises as the previous state.
    /// </summary>
    private static void Prefix(out eGameStateName __state) => __state = GameStateManager.CurrentStateName;

    private static void Postfix(eGameStateName nextState, eGameStateName __state)
    {
        GameEventAPI.RaiseGameStateChanged(__state, nextState);
    }
}
