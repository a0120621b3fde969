namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Meters the client's per-frame session-scope probe.
///
/// ``ShouldProbeScope`` is throttled to one real read per interval; every other
/// frame returns the cached answer. A forced probe is counted and armed the same
/// way, so the two paths never read twice within one interval.
/// </summary>
public sealed class SessionMarkTransportBudget
{
    /// <summary>Default interval between scope probes, in seconds.</summary>
    public const float ScopeProbeIntervalSeconds = 0.5f;

    private readonly float _interval;
    private float _lastNow;
    private float _nextProbe;
    private bool _armed;

    public SessionMarkTransportBudget(float scopeProbeIntervalSeconds = ScopeProbeIntervalSeconds)
    {
        // An interval of zero or less falls back to the 0.5 s default.
        _interval = scopeProbeIntervalSeconds > 0f ? scopeProbeIntervalSeconds : ScopeProbeIntervalSeconds;
    }

    public bool InSession { get; private set; }

    /// <summary>Probes that actually read the walk - the cost being bounded.</summary>
    public int ScopeProbes { get; private set; }

    /// <summary>Frames that returned the cached answer without reading the walk.</summary>
    public int SuppressedFrames { get; private set; }

    public int SessionEntries { get; private set; }

    public int SessionExits { get; private set; }

    /// <summary>True when this frame must actually read session scope. A clock that
    /// moves backwards is treated as a fresh run rather than a frozen one.</summary>
    public bool ShouldProbeScope(float now)
    {
        // When the clock goes backwards, the throttle disarms and InSession is cleared without
        // counting an exit.
        if (_armed && now < _lastNow)
        {
            _armed = false;
            InSession = false;
        }

        _lastNow = now;

        // With 0.5 s: a probe at 10.0 suppresses the frames from 10.1 to 10.4, and 10.5 probes
        // again.
        if (_armed && now < _nextProbe)
        {
            SuppressedFrames++;
            return false;
        }

        // Being unarmed (first call, or after a backwards clock) always probes.
        _armed = true;
        _nextProbe = now + _interval;
        ScopeProbes++;
        return true;
    }

    /// <summary>Commit a scoped probe's reading. Counts only the transitions - the
    /// value is normally unchanged.</summary>
    public void RecordScope(bool inSession)
    {
        // A reading equal to the current value counts nothing.
        if (inSession == InSession)
        {
            return;
        }

        InSession = inSession;
        if (inSession)
        {
            SessionEntries++;
        }
        else
        {
            SessionExits++;
        }
    }

    /// <summary>
    /// A probe that bypassed the throttle. Counted and armed exactly like a throttled
    /// probe, so ``ScopeProbes`` keeps meaning "scope reads performed" and the two
    /// paths can never double-read within the window.
    /// </summary>
    public void RecordForcedProbe(float now, bool inSession)
    {
        // Also sets _nextProbe, so a throttled call right after a forced probe returns the cached
        // answer.
        _armed = true;
        _lastNow = now;
        _nextProbe = now + _interval;
        ScopeProbes++;
        RecordScope(inSession);
    }
}
