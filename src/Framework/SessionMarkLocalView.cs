namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// A sampled local view, shared by actions that would otherwise read the game independently.
/// </summary>
public sealed class SessionMarkLocalView
{
    public const float SampleSeconds = 0.2f;

    private float _sampledAt = float.NegativeInfinity;

    public int ZoneId { get; private set; } = int.MinValue;

    public int Dimension { get; private set; } = -1;

    public bool Valid => ZoneId != int.MinValue && Dimension >= 0;

    /// <summary>
    /// !(now &gt;= _sampledAt) is true for a clock earlier than the last sample or for NaN, so
    /// either forces a resample. The initial negative infinity makes the first call due.
    /// </summary>
    public bool Due(float now) => !(now >= _sampledAt) || now - _sampledAt >= SampleSeconds;

    public void Sample(float now, int zoneId, int dimension)
    {
        _sampledAt = now;
        ZoneId = zoneId;
        Dimension = dimension;
    }

    public bool Contains(int zoneId, int dimension) =>
        Valid && zoneId == ZoneId && dimension == Dimension;

    /// <summary>Drop position-bound view only, never an accepted manifest.</summary>
    public void Forget() => Sample(float.NegativeInfinity, int.MinValue, -1);
}
