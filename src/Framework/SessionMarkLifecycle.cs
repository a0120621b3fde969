/*
 * Makes pure decisions for session-mark phase changes: which inputs start a recall, what a phase
 * change means, and whether a rollback restores.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>Phase transitions and recall decisions for session marks.</summary>
public static class SessionMarkLifecycle
{
    public static bool StartsRecall(bool recallCommand, bool checkpointReceive) =>
        recallCommand || checkpointReceive;

    public static SessionMarkTransition Transition(SessionMarkPhase previous, SessionMarkPhase next,
        bool recallInProgress)
    {
        if (previous == next) return SessionMarkTransition.None;
        // While a recall is in progress, or when entering CaptureRecall, no transition fires, so a
        // recall never ends the expedition or rotates marks part-way.
        if (recallInProgress || next == SessionMarkPhase.CaptureRecall) return SessionMarkTransition.None;

        // Example: moving from InLevel to Result ends the expedition, and moving from Outside to
        // InLevel rotates; any other new phase does nothing.
        if (next is SessionMarkPhase.Outside or SessionMarkPhase.LevelEnd or SessionMarkPhase.Result)
            return SessionMarkTransition.EndExpedition;
        if (next == SessionMarkPhase.InLevel)
            return SessionMarkTransition.Rotate;

        return SessionMarkTransition.None;
    }

    /// <summary>
    /// A rollback restores only when a snapshot was taken.
    /// </summary>
    public static bool RollbackRestores(bool hasSnapshot) => hasSnapshot;
}
