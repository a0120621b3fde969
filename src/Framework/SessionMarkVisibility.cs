namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// The rules that decide when a session mark is drawn, flagged or spoken.
///
/// Kept free of the game's types so they can be exercised by a unit test.
/// </summary>
public static class SessionMarkVisibility
{
    /// <summary>Zone id for a zone this peer did not (yet) resolve, which would
    /// otherwise collide with real zone ids starting at zero.</summary>
    public const int UnknownZone = int.MinValue;

    /// <summary>
    /// A mark aims at a live thing. The game decides that, so the caller supplies
    /// its answer.
    /// </summary>
    public static bool IsUsableTarget(bool markerGameStateAllows)
    {
        // Pass-through: the decision is made by the caller.
        return markerGameStateAllows;
    }

    /// <summary>
    /// Scanned items less those the player cannot use, never below zero.
    /// </summary>
    public static int MarkedCount(int scanned, int unusable)
    {
        // For example, (10, 3) gives 7 and (5, 9) gives 0. A negative unusable count is taken as
        // 0.
        if (scanned <= 0)
        {
            return 0;
        }

        var excluded = unusable < 0 ? 0 : unusable;
        return excluded >= scanned ? 0 : scanned - excluded;
    }

    /// <summary>
    /// A system line is this mod's own only when it came from one of our commands
    /// AND its sender is provably local. The command flag alone can be spoofed by a
    /// remote peer, so both signals are required.
    /// </summary>
    public static bool ChatLineIsOurs(bool commandLine, bool senderIsProvablyLocal)
    {
        return commandLine && senderIsProvablyLocal;
    }

    /// <summary>Any state that refuses a door: shut, locked, shut with its power cut,
    /// or jammed shut with glue.</summary>
    public static bool DoorBlocks(SessionMarkDoorState state)
    {
        // Every other door state counts as passable.
        return state == SessionMarkDoorState.Closed
            || state == SessionMarkDoorState.ClosedLocked
            || state == SessionMarkDoorState.ClosedBroken
            || state == SessionMarkDoorState.Glued;
    }

    /// <summary>
    /// A door is highlighted only while this peer's session mark highlights it AND
    /// the door is actually blocking the path.
    /// </summary>
    public static bool SessionDoorShows(bool sessionHighlighted, SessionMarkDoorState state)
        => sessionHighlighted && DoorBlocks(state);

    /// <summary>
    /// A plan names its facilities explicitly when it asks for all of them or
    /// carries item filters.
    /// </summary>
    public static bool ExplicitFacilityKind(in SessionMarkPlan plan)
    {
        return plan.All || plan.ItemFilters.Length != 0;
    }
}
