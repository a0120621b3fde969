namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Decides per frame which session-mark work runs: scope probes, roster
/// refresh and publishing on a maintenance hold, and polling that backs off
/// to a slow idle interval after a burst of empty polls.
/// </summary>
public sealed class SessionMarkFrameGate
{
    public const float MaintenanceIntervalSeconds = 0.5f;

    /// <summary>
    /// Consecutive empty polls before the poll backs off to its idle interval.
    /// </summary>
    public const int EmptyPollBurst = 30;

    /// <summary>
    /// Interval between polls while backed off.
    /// </summary>
    public const float IdlePollIntervalSeconds = 0.25f;

    private readonly SessionMarkTransportBudget _probe;
    private readonly float _maintenanceInterval;

    private float _maintenanceLastNow;
    private float _nextMaintenance;
    private bool _maintenanceArmed;
    private int _consecutiveEmptyPolls;
    private bool _pollBackedOff;
    private float _backoffArmedAt;
    private float _nextIdlePoll;

    public SessionMarkFrameGate() : this(new SessionMarkTransportBudget(SessionMarkTransportBudget.ScopeProbeIntervalSeconds), MaintenanceIntervalSeconds) { }

    public SessionMarkFrameGate(SessionMarkTransportBudget probe, float maintenanceIntervalSeconds)
    {
        _probe = probe ?? new SessionMarkTransportBudget(SessionMarkTransportBudget.ScopeProbeIntervalSeconds);
        // A non-positive or NaN interval falls back to 0.5 seconds.
        _maintenanceInterval = maintenanceIntervalSeconds > 0f ? maintenanceIntervalSeconds : MaintenanceIntervalSeconds;
    }

    /// <summary>The roster epoch last seen; -1 until the first decision.</summary>
    private int _rosterEpoch = -1;
    /// <summary>
    /// The -1 sentinels make the first in-level decision count as a roster change.
    /// </summary>
    private int _installedPeers = -1;

    public int ScopeProbes => _probe.ScopeProbes;
    public int SuppressedProbeFrames => _probe.SuppressedFrames;
    public int FramesWithoutWork { get; private set; }
    public int ProbeFrames { get; private set; }
    public int MaintenanceFrames { get; private set; }
    public int PollFrames { get; private set; }
    public int QuotaSuppressedFrames { get; private set; }

    public int ConsecutiveEmptyPolls => _consecutiveEmptyPolls;

    public int Backoffs { get; private set; }

    public int Recoveries { get; private set; }

    /// <summary>True while the poll sits on its slow idle probe.</summary>
    public bool IsBackedOff => _pollBackedOff;

    public SessionMarkFrameWork Decide(float now, SessionMarkPhase phase, bool recallInProgress,
        bool inSession, bool publishPending, int installedPeers, int rosterEpoch)
    {
        // Outside the level or during recall nothing runs and any backoff is dropped, so polling
        // restarts at full rate. Roster values are not updated here.
        if (recallInProgress || phase != SessionMarkPhase.InLevel)
        {
            ForgetEmptyPolls();
            FramesWithoutWork++;
            return SessionMarkFrameWork.None;
        }

        // A changed roster restarts the empty-poll count and ends any backoff.
        if (rosterEpoch != _rosterEpoch || installedPeers != _installedPeers)
        {
            _rosterEpoch = rosterEpoch;
            _installedPeers = installedPeers;
            // Ending a backoff by roster change counts as a recovery.
            if (_pollBackedOff) Recoveries++;
            _consecutiveEmptyPolls = 0;
            _pollBackedOff = false;
        }

        var work = SessionMarkFrameWork.None;
        var probeDue = _probe.ShouldProbeScope(now);
        if (probeDue)
        {
            ProbeFrames++;
            work |= SessionMarkFrameWork.ProbeScope;
        }

        // A probe refreshes the roster even when the hold has not lapsed; a
        // pending publish runs without a roster refresh.
        var maintenance = MaintenanceDue(now);
        // Precedence is probeDue || (inSession && ...), so a probe schedules a refresh and publish
        // even outside a session.
        if (probeDue || inSession && (maintenance || publishPending))
        {
            if (maintenance || probeDue)
            {
                _maintenanceArmed = true;
                _maintenanceLastNow = now;
                // A refresh restarts the hold, so the next one is due one interval later.
                _nextMaintenance = now + _maintenanceInterval;
                work |= SessionMarkFrameWork.RefreshRoster;
            }

            // A pending publish alone adds Publish without RefreshRoster and leaves the hold
            // untouched.
            MaintenanceFrames++;
            work |= SessionMarkFrameWork.Publish;
        }

        // Polling needs a session and at least one installed peer. Otherwise the empty-poll count
        // is dropped.
        if (inSession && installedPeers > 0)
        {
            if (PollDue(now))
            {
                PollFrames++;
                work |= SessionMarkFrameWork.Poll;
            }
            else
            {
                // Counts frames where the backoff withheld a poll.
                QuotaSuppressedFrames++;
            }
        }
        else
        {
            ForgetEmptyPolls();
        }

        if (work == SessionMarkFrameWork.None) FramesWithoutWork++;
        return work;
    }

    public void NoteProbe(float now, bool inSession) =>
        _probe.RecordScope(inSession);

    /// <summary>
    /// Records a probe performed outside <see cref="Decide"/> and restarts the
    /// maintenance hold.
    /// </summary>
    public void NoteForcedProbe(float now, bool inSession)
    {
        _probe.RecordForcedProbe(now, inSession);
        _maintenanceArmed = true;
        _maintenanceLastNow = now;
        _nextMaintenance = now + _maintenanceInterval;
    }

    public void NotePoll(float now, bool arrived)
    {
        if (arrived)
        {
            if (_pollBackedOff) Recoveries++;
            _consecutiveEmptyPolls = 0;
            _pollBackedOff = false;
            return;
        }

        // While backed off, empty polls are not counted. Only an arrival, a roster change, leaving
        // the level or a backwards clock ends the backoff.
        if (_pollBackedOff) return;
        _consecutiveEmptyPolls++;
        // For example, the 30th consecutive empty poll arms the backoff, and the next poll comes
        // 0.25 seconds later.
        if (_consecutiveEmptyPolls < EmptyPollBurst) return;

        _pollBackedOff = true;
        _backoffArmedAt = now;
        _nextIdlePoll = now + IdlePollIntervalSeconds;
        Backoffs++;
    }

    private bool MaintenanceDue(float now)
    {
        // The clock went backwards since the last frame, so the hold is void. Maintenance runs now
        // and the refresh re-arms it.
        if (_maintenanceArmed && now < _maintenanceLastNow)
        {
            _maintenanceArmed = false;
            return true;
        }

        _maintenanceLastNow = now;
        // An unarmed hold, as on the first frame, is due immediately.
        return !_maintenanceArmed || now >= _nextMaintenance;
    }

    private bool PollDue(float now)
    {
        if (!_pollBackedOff) return true;

        // A clock that moved backwards ends the backoff.
        if (now < _backoffArmedAt)
        {
            _pollBackedOff = false;
            _consecutiveEmptyPolls = 0;
            Recoveries++;
            return true;
        }

        if (now < _nextIdlePoll) return false;
        // The next idle poll is timed from this granted frame, so a late frame delays later polls.
        _nextIdlePoll = now + IdlePollIntervalSeconds;
        return true;
    }

    private void ForgetEmptyPolls()
    {
        _consecutiveEmptyPolls = 0;
        _pollBackedOff = false;
    }
}
