/*
 * Holds at most one pending pair of opacity and icon-scale multipliers behind a lock, so one
 * thread can hand values to the code that applies them. Request overwrites any unconsumed pair and
 * raises the flag. TryTake returns the latest pair once and clears the flag, so a second call
 * without a new Request returns false.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// The configure-thread request for unbuilt/rebuilding holders. It is a mailbox:
/// replacing before consumption deliberately discards the older request.
/// </summary>
public static class MarkerVisualPendingState
{
    private static readonly object Sync = new();
    private static float _opacityMultiplier = MarkerVisualPolicy.DefaultOpacityMultiplier;
    private static float _iconScaleMultiplier = MarkerVisualPolicy.DefaultIconScaleMultiplier;
    private static bool _hasPending;

    public readonly struct PendingMultipliers
    {
        public PendingMultipliers(float opacityMultiplier, float iconScaleMultiplier)
        {
            OpacityMultiplier = opacityMultiplier;
            IconScaleMultiplier = iconScaleMultiplier;
        }

        public float OpacityMultiplier { get; }
        public float IconScaleMultiplier { get; }
    }

    public static void Request(float opacityMultiplier, float iconScaleMultiplier)
    {
        lock (Sync)
        {
            // Values are stored exactly as given; no clamping or finiteness check happens here.
            _opacityMultiplier = opacityMultiplier;
            _iconScaleMultiplier = iconScaleMultiplier;
            _hasPending = true;
        }
    }

    public static bool TryTake(out PendingMultipliers pending)
    {
        lock (Sync)
        {
            if (!_hasPending)
            {
                // Before any Request, or after a take, the caller gets a default struct with both
                // multipliers zero, not the policy defaults held in the fields.
                pending = default;
                return false;
            }

            pending = new PendingMultipliers(_opacityMultiplier, _iconScaleMultiplier);
            _hasPending = false;
            return true;
        }
    }
}
