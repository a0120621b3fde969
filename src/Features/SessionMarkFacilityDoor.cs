/*
 * Adds session-mark marker components to level doors as the game builds them, through Harmony
 * postfixes on weak-door Setup, security-door Setup and two lock-setup methods. Security doors
 * without a locks component are marked from their own Setup, and those with one are marked from
 * the lock hooks, which route through AttachForLocks into Attach. Attach and the weak-door postfix
 * skip objects that already carry their marker, so repeated hooks leave one marker per door. Every
 * postfix catches its own exceptions and hands them to ReportFailure, which shares one static flag
 * for logging.
 */
using System;
using Solrelix.ItemMarker.Framework;
using Solrelix.ItemMarker.Handlers.Markers;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace Solrelix.ItemMarker.Features;

internal static class SessionMarkFacilityDoor
{
    /// <summary>
    /// Set by the first ReportFailure call and never cleared here, so only the first failure in the
    /// process is written and later ones are dropped silently.
    /// </summary>
    private static bool _failureLogged;

    // The native's eDoorStatus, carried forward as a plain enum.
    internal static SessionMarkDoorState StateOf(eDoorStatus status)
    {
        // Collapses the game's statuses into a few states: for example
        // Closed_LockedWithChainedPuzzle_Alarm and Locked_AwaitingPowerCell both become
        // ClosedLocked, while LockedMeleeObjective becomes plain Closed. Any status not listed
        // here falls to Unknown.
        switch (status)
        {
            case eDoorStatus.Closed:
            case eDoorStatus.LockedMeleeObjective:
            case eDoorStatus.LockedObjectiveStand:
                return SessionMarkDoorState.Closed;
            case eDoorStatus.Closed_LockedWithNoKey:
            case eDoorStatus.Closed_LockedWithWardenObjective:
            case eDoorStatus.Closed_LockedWithBulkheadKey:
            case eDoorStatus.Closed_LockedWithChainedPuzzle:
            case eDoorStatus.Closed_LockedWithChainedPuzzle_Alarm:
            case eDoorStatus.Closed_LockedWithChainedPuzzle_CommandArea:
            case eDoorStatus.Locked_AwaitingPowerCell:
                return SessionMarkDoorState.ClosedLocked;
            case eDoorStatus.ClosedBroken:
                return SessionMarkDoorState.ClosedBroken;
            case eDoorStatus.GlueClosed:
                return SessionMarkDoorState.Glued;
            case eDoorStatus.Open:
            case eDoorStatus.OpenHSU:
            case eDoorStatus.OpenWithConnectedDoor:
                return SessionMarkDoorState.Open;
            case eDoorStatus.Destroyed:
                return SessionMarkDoorState.Gone;
            default:
                return SessionMarkDoorState.Unknown;
        }
    }

    // Weak doors reach the scan through LG_WeakDoor :: Setup, and regular doors through
    // LG_SecurityDoor :: Setup. A door with locks is configured AFTER its Setup
    // (LG_SecurityDoor_Locks.SetupForChainedPuzzle, LG_SecurityDoor_Locks.SetupAsLockedNoKey), so that
    // door is attached from a second hook; AttachForLocks is that hook.
    internal static void Attach(LG_SecurityDoor door, LG_SecurityDoor_Locks locks)
    {
        if (door == null)
            return;
        GameObject go = door.gameObject;
        if (go == null)
            return;
        // A door that already carries the marker is left alone, so a door reached by both lock
        // hooks still ends up with only one marker.
        if (go.GetComponent<LG_SecurityDoor_Marker>() != null)
            return;
        LG_SecurityDoor_Marker marker = go.AddComponent<LG_SecurityDoor_Marker>();
        // Binds the marker to the locks component when one is passed, otherwise to the door
        // itself.
        marker.SetupNavMarker(locks != null ? (Component)locks : door);
    }

    internal static void AttachForLocks(LG_SecurityDoor_Locks locks)
    {
        if (locks == null)
            return;
        if (locks.GetComponent<LG_SecurityDoor_Locks_Marker>() != null)
            return;
        // The door is taken from m_door; if it is null, Attach returns without adding anything.
        Attach(locks.m_door, locks);
    }

    // A target that cannot be prepared logs once and is skipped; a bad door must never cost
    // the rest of the level its marks.
    internal static void ReportFailure(string what, Exception exception)
    {
        if (_failureLogged)
            return;
        _failureLogged = true;
        Logs.LogWarning("A session-mark target could not be prepared on this machine and was skipped (" +
                        what + "); the rest of the level is unaffected. This line is written once per " +
                        "session: " + exception.Message);
    }
}

[HarmonyPatch(typeof(LG_WeakDoor), nameof(LG_WeakDoor.Setup))]
internal static class LG_WeakDoor__Setup__SessionMarkPatch
{
    private static void Postfix(LG_WeakDoor __instance)
    {
        if (__instance == null)
            return;
        // Exceptions are caught here so a failing mark never escapes into the game's own Setup
        // call.
        try
        {
            if (__instance.GetComponent<LG_WeakDoor_Marker>() != null)
                return;
            // Weak doors have no lock hook in this code, so they are marked directly from their
            // Setup.
            __instance.gameObject.AddComponent<LG_WeakDoor_Marker>().SetupNavMarker(__instance);
        }
        catch (Exception exception)
        {
            SessionMarkFacilityDoor.ReportFailure("weak door", exception);
        }
    }
}

[HarmonyPatch(typeof(LG_SecurityDoor), nameof(LG_SecurityDoor.Setup))]
internal static class LG_SecurityDoor__Setup__SessionMarkPatch
{
    private static void Postfix(LG_SecurityDoor __instance)
    {
        if (__instance == null)
            return;
        try
        {
            // A door that already holds a locks component is left to the lock-setup postfixes,
            // which pass the locks along to Attach.
            if (__instance.m_locksComp != null)
                return;
            SessionMarkFacilityDoor.Attach(__instance, null);
        }
        catch (Exception exception)
        {
            SessionMarkFacilityDoor.ReportFailure("security door", exception);
        }
    }
}

[HarmonyPatch(typeof(LG_SecurityDoor_Locks), nameof(LG_SecurityDoor_Locks.SetupForChainedPuzzle))]
internal static class LG_SecurityDoor_Locks__SetupForChainedPuzzle__SessionMarkPatch
{
    private static void Postfix(LG_SecurityDoor_Locks __instance)
    {
        try
        {
            // A null locks instance is handled inside AttachForLocks.
            SessionMarkFacilityDoor.AttachForLocks(__instance);
        }
        catch (Exception exception)
        {
            SessionMarkFacilityDoor.ReportFailure("chained-puzzle security door", exception);
        }
    }
}

[HarmonyPatch(typeof(LG_SecurityDoor_Locks), nameof(LG_SecurityDoor_Locks.SetupAsLockedNoKey))]
internal static class LG_SecurityDoor_Locks__SetupAsLockedNoKey__SessionMarkPatch
{
    private static void Postfix(LG_SecurityDoor_Locks __instance)
    {
        try
        {
            SessionMarkFacilityDoor.AttachForLocks(__instance);
        }
        catch (Exception exception)
        {
            SessionMarkFacilityDoor.ReportFailure("locked-no-key security door", exception);
        }
    }
}
