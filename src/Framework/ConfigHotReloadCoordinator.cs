using System;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Owns the safety transaction for one config hot reload: a request
    /// queues only after the caller-supplied reload completes, the pending apply
    /// is completed exactly once, and neither a skip nor a rejected apply
    /// leaves it armed. A failure is reported once until the next success.
    /// Pure with delegate hooks for tests.
    /// </summary>
    public sealed class ConfigHotReloadCoordinator
    {
        private readonly Func<ConfigFileStamp> _readStamp;
        private readonly Action _queueValues;
        private readonly Action<float, float> _reportReloaded;
        private readonly Action<Exception> _reportFailure;
        /// <summary>
        /// Volatile, so IsApplyPending and Poll always read the latest write.
        /// </summary>
        private volatile bool _applyPending;
        // The stamp the queued values were read from; CompleteApply accepts this one, so a save
        // that lands before the apply stays unaccepted and is reloaded by a later poll.
        private ConfigFileStamp _pendingStamp;
        private readonly ConfigHotReloadGate _gate = new ConfigHotReloadGate();

        public ConfigHotReloadCoordinator(
            Func<ConfigFileStamp> readStamp,
            Action queueValues,
            Action<float, float> reportReloaded,
            Action<Exception> reportFailure)
        {
            _readStamp = readStamp;
            _queueValues = queueValues;
            _reportReloaded = reportReloaded;
            _reportFailure = reportFailure;
        }

        /// <summary>True while queued values await their apply.</summary>
        public bool IsApplyPending
        {
            get { return _applyPending; }
        }

        /// <summary>The underlying gate, for pure-state tests and diagnostics.</summary>
        public ConfigHotReloadGate Gate
        {
            get { return _gate; }
        }

        /// <summary>Baselines the source that current settings already represent.</summary>
        public void Prime()
        {
            _gate.Prime(ReadStamp());
        }

        /// <summary>
        /// One poll step. <paramref name="reload"/> applies settings to the runtime
        /// classes and throws on any error; the coordinator owns queueing and the
        /// failure report. Returns true exactly when the reload ran to completion
        /// and was queued; a caught failure returns false with nothing queued.
        /// </summary>
        public bool Poll(float now, Action reload)
        {
            // While an apply is pending the gate is not consulted, so the poll interval is not
            // used up.
            if (_applyPending || !_gate.IsPollDue(now))
            {
                return false;
            }

            // A missing or unreadable file never triggers a reload.
            var stamp = ReadStamp();
            if (!_gate.ShouldReload(stamp))
            {
                return false;
            }

            try
            {
                if (reload != null) reload();
            }
            catch (Exception exception)
            {
                // The stamp stays unaccepted, so the next due poll sees the same change and
                // retries; only the first failure before a success is reported.
                ReportFailure(exception);
                return false;
            }

            // The stamp is accepted only later in CompleteApply, so a reload whose apply is
            // rejected is retried by later polls.
            QueueAndArm(stamp);
            return true;
        }

        /// <summary>
        /// Queues the values and arms the pending apply after a reload that
        /// happened outside of polling.
        /// </summary>
        public void OnConfigFileReloaded()
        {
            QueueAndArm(ReadStamp());
        }

        /// <summary>
        /// Completes the pending apply. Returns true only when an apply was
        /// pending and succeeded; a success accepts the stamp the reload read and reports
        /// the applied opacity/scale. A rejected apply clears the pending state
        /// without accepting the stamp.
        /// </summary>
        public bool CompleteApply(bool applied, float opacityMultiplier, float iconScaleMultiplier)
        {
            if (!_applyPending) return false;
            // Cleared before checking the result, so a rejected apply does not leave the
            // coordinator armed.
            _applyPending = false;
            if (!applied) return false;

            _gate.OnReloadSucceeded(_pendingStamp);
            if (_reportReloaded != null)
            {
                _reportReloaded(opacityMultiplier, iconScaleMultiplier);
            }

            return true;
        }

        /// <summary>
        /// Reports one caught failure, deduplicated by the gate; later failures
        /// before the next success are swallowed.
        /// </summary>
        public bool ReportFailure(Exception exception)
        {
            if (!_gate.OnReloadFailed()) return false;
            if (_reportFailure != null) _reportFailure(exception);
            return true;
        }

        private void QueueAndArm(ConfigFileStamp stamp)
        {
            _pendingStamp = stamp;
            // Values are queued before arming, so the pending flag is never set without queued
            // values.
            if (_queueValues != null) _queueValues();
            _applyPending = true;
        }

        private ConfigFileStamp ReadStamp()
        {
            try
            {
                // A missing reader or one that throws yields the default stamp, which has Exists
                // false.
                return _readStamp != null ? _readStamp() : default;
            }
            catch (Exception)
            {
                return default; // an unreadable source is treated as missing
            }
        }
    }
}
