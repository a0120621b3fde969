/*
 * Gates per-placement diagnostic lines with a global cap of 200 lines and per-marker change
 * detection. ShouldLog remembers the last logged sample for each marker id. It admits a line only
 * when the holder scale moved by more than 0.01 or the position moved by more than 0.5 units.
 * Disabled calls, non-finite samples, unchanged repeats and new ids beyond 512 tracked markers are
 * refused, and none of them spends the budget. Reset clears both the remembered samples and the
 * line count.
 */
namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Bounds the per-placement diagnostic lines. Holder rebuilds can repeat the
/// same values on every retry; suppress those repeats without timing decisions.
/// </summary>
public sealed class MarkerPlacementLogBudget
{
    public const int MaximumLines = 200;
    public const int MaximumTrackedMarkers = 512;
    public const float PositionThreshold = 0.5f;
    public const float ScaleThreshold = 0.01f;
    /// <summary>
    /// Comparing the squared distance with the squared threshold avoids a square root; 0.5 becomes
    /// 0.25.
    /// </summary>
    private readonly float _positionThresholdSquared = PositionThreshold * PositionThreshold;
    private readonly Dictionary<int, Sample> _last = new();

    public int LinesWritten { get; private set; }
    public bool Exhausted => LinesWritten >= MaximumLines;
    public int TrackedMarkers => _last.Count;

    public bool ShouldLog(bool enabled, int markerId,
        float positionX, float positionY, float positionZ, float holderScale)
    {
        if (!enabled || LinesWritten >= MaximumLines) return false;
        if (!float.IsFinite(positionX) || !float.IsFinite(positionY) ||
            !float.IsFinite(positionZ) || !float.IsFinite(holderScale)) return false;

        var sample = new Sample(positionX, positionY, positionZ, holderScale);
        if (_last.TryGetValue(markerId, out var previous))
        {
            // Only a logged sample replaces the stored one, so slow drift below the threshold
            // keeps adding up against the last logged value until it crosses.
            if (!HasChanged(previous, sample)) return false;
            _last[markerId] = sample;
        }
        else
        {
            // Once 512 ids are tracked, unseen markers are refused while already tracked ones can
            // still log.
            if (_last.Count >= MaximumTrackedMarkers) return false;
            _last[markerId] = sample;
        }

        LinesWritten++;
        return true;
    }

    public void Reset()
    {
        _last.Clear();
        LinesWritten = 0;
    }

    private bool HasChanged(Sample previous, Sample current)
    {
        // Example: a scale change from 1.0 to 1.02 differs by 0.02, above 0.01, so it logs with no
        // movement; a move from (0,0,0) to (0.3,0.3,0.3) gives 0.27, above 0.25, and also logs.
        if (MathF.Abs(current.HolderScale - previous.HolderScale) > ScaleThreshold)
            return true;
        var dx = current.X - previous.X;
        var dy = current.Y - previous.Y;
        var dz = current.Z - previous.Z;
        return dx * dx + dy * dy + dz * dz > _positionThresholdSquared;
    }

    private readonly struct Sample
    {
        public Sample(float x, float y, float z, float holderScale)
        {
            X = x;
            Y = y;
            Z = z;
            HolderScale = holderScale;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
        public float HolderScale { get; }
    }
}
