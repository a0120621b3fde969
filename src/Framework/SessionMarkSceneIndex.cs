using System;
using System.Collections.Generic;

namespace Solrelix.ItemMarker.Framework;

/// <summary>
/// Per-level discovery state for spontaneously colored world objects.
///
/// A once-per-level scan remains valid until the level stops being live.
///
/// One broad sweep is amortized over frames rather than run inline, so that a
/// long sweep does not freeze the game for a single frame.
/// </summary>
public sealed class SessionMarkSceneIndex
{
    private bool _sweptThisLevel;
    private int _commands;
    private int _sweeps;
    private int _skippedSweeps;
    private int _instancesExamined;
    private int _hostsAdded;

    public int Commands => _commands;

    public int Sweeps => _sweeps;

    public int SkippedSweeps => _skippedSweeps;

    public int InstancesExamined => _instancesExamined;

    public int HostsAdded => _hostsAdded;

    public bool SweptThisLevel => _sweptThisLevel;

    public void BeginCommand()
    {
        _commands++;
    }

    public bool NeedsSweep(bool levelLive)
    {
        // A level that is not live always needs a sweep, even after one has finished.
        return !_sweptThisLevel || !levelLive;
    }

    /// <summary>Continue a sweep over frames instead of completing it inline.</summary>
    private IEnumerator<(int Examined, int Added)> _pending;
    private int _pendingExamined;
    private int _pendingAdded;

    public void Advance(
        Func<IEnumerable<(int Examined, int Added)>> createSweep,
        bool finish)
    {
        // createSweep is called only when no sweep is pending. A sweep in progress keeps its
        // original enumerator.
        _pending ??= createSweep().GetEnumerator();

        // With finish false, each call takes one step. With finish true, the sweep runs to its end
        // within this call.
        do
        {
            if (!_pending.MoveNext())
            {
                // Totals are committed only once the enumerator runs out. Invalidate discards the
                // partial sums of an unfinished sweep.
                NoteSweep(_pendingExamined, _pendingAdded);
                CancelPending();
                return;
            }

            _pendingExamined += _pending.Current.Examined;
            _pendingAdded += _pending.Current.Added;
        }
        while (finish);
    }

    private void CancelPending()
    {
        _pending?.Dispose();
        _pending = null;
        _pendingExamined = 0;
        _pendingAdded = 0;
    }

    public void NoteSkippedSweep()
    {
        _skippedSweeps++;
    }

    public void NoteSweep(int examined, int added)
    {
        _sweptThisLevel = true;
        _sweeps++;
        // Negative counts are ignored; only the sweep counter moves.
        if (examined > 0)
        {
            _instancesExamined += examined;
        }

        if (added > 0)
        {
            _hostsAdded += added;
        }
    }

    /// <summary>
    /// Disposes any pending sweep, so the next Advance starts a fresh one.
    /// </summary>
    public void Invalidate()
    {
        CancelPending();
        _sweptThisLevel = false;
        _commands = 0;
        _sweeps = 0;
        _skippedSweeps = 0;
        _instancesExamined = 0;
        _hostsAdded = 0;
    }
}
