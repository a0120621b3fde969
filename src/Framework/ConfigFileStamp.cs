using System;
using System.Globalization;
using System.IO;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// A cheap change stamp of a config file: existence, length, and last write
    /// time. Pure over explicit input (the only I/O is the static <see cref="Read"/>),
    /// and swallows every I/O exception into a consistent default stamp so a locked
    /// or momentarily missing file never faults the host.
    /// </summary>
    public readonly struct ConfigFileStamp
    {
        public ConfigFileStamp(bool exists, long length, long writeTicks)
        {
            Exists = exists;
            Length = length;
            WriteTicks = writeTicks;
        }

        public bool Exists { get; }

        public long Length { get; }

        public long WriteTicks { get; }

        /// <summary>
        /// Reads the file's change stamp. A null/empty path or a missing file yields
        /// the default stamp; any I/O exception (locked, access denied) also yields
        /// the default stamp instead of propagating.
        /// </summary>
        public static ConfigFileStamp Read(string path)
        {
            try
            {
                // The default stamp has Exists false, length 0 and ticks 0.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return default(ConfigFileStamp);
                }

                var info = new FileInfo(path);
                // UTC ticks, so a time-zone or daylight-saving change does not alter the stamp.
                return new ConfigFileStamp(true, info.Length, info.LastWriteTimeUtc.Ticks);
            }
            catch (Exception)
            {
                return default(ConfigFileStamp); // missing or unreadable: treated as no file
            }
        }

        public override string ToString()
        {
            // A missing stamp prints only "missing"; other stamps use the invariant culture so the
            // text is the same on every machine.
            if (!Exists) return "missing";
            return string.Format(
                CultureInfo.InvariantCulture,
                "exists length={0} ticks={1}",
                Length,
                WriteTicks);
        }
    }

    /// <summary>
    /// The reload policy for config hot reload: polls at a coarse interval,
    /// reloads when an existing file's stamp differs from the accepted one,
    /// treats a missing file as a no-op, and leaves a failed reload's stamp
    /// unaccepted so later polls retry it.
    /// </summary>
    public sealed class ConfigHotReloadGate
    {
        /// <summary>
        /// The coarse poll interval in seconds.
        /// </summary>
        public const float PollIntervalSeconds = 0.5f;

        // Negative infinity so the very first poll is always due.
        private float _nextPollAt = float.NegativeInfinity;

        private bool _hasAcceptedStamp;
        private long _length;
        private long _writeTicks;
        private bool _failureReported;

        /// <summary>True once an existing file's stamp has been accepted as current.</summary>
        public bool HasAcceptedStamp
        {
            get { return _hasAcceptedStamp; }
        }

        /// <summary>The accepted stamp; meaningful only when HasAcceptedStamp.</summary>
        public ConfigFileStamp AcceptedStamp
        {
            get { return new ConfigFileStamp(_hasAcceptedStamp, _length, _writeTicks); }
        }

        /// <summary>
        /// Accepts the currently observed stamp as already-current, so settings
        /// applied at initial load are not reloaded.
        /// </summary>
        public void Prime(ConfigFileStamp stamp)
        {
            Accept(stamp);
        }

        /// <summary>
        /// True once the coarse interval has elapsed. Reading the stamp is an
        /// I/O stat; the caller gates on this first so reload timing never
        /// rides frame rate.
        /// </summary>
        public bool IsPollDue(float now)
        {
            // The comparison is strict, so a poll at exactly the due time runs.
            if (now < _nextPollAt) return false;
            // The interval counts from this poll and not from the old deadline: a poll at 3.9 with
            // 3.7 due sets the next to 4.4, so a late frame causes no catch-up polls.
            _nextPollAt = now + PollIntervalSeconds;
            return true;
        }

        /// <summary>
        /// A missing file never reloads. Without an accepted stamp an existing
        /// file always reloads; otherwise a differing length or write time does.
        /// </summary>
        public bool ShouldReload(ConfigFileStamp stamp)
        {
            if (!stamp.Exists) return false;
            if (!_hasAcceptedStamp) return true;
            // Same length and same write time count as unchanged.
            return stamp.Length != _length || stamp.WriteTicks != _writeTicks;
        }

        /// <summary>
        /// Records a failed reload without accepting its stamp. Returns true only
        /// for the first failure since the last accepted success.
        /// </summary>
        public bool OnReloadFailed()
        {
            // Returns true once per run of failures; later failures are silent until
            // OnReloadSucceeded.
            if (_failureReported) return false;
            _failureReported = true;
            return true;
        }

        /// <summary>
        /// Records a reload as accepted: stores the stamp as current and clears the
        /// one-shot failure dedupe.
        /// </summary>
        public void OnReloadSucceeded(ConfigFileStamp stamp)
        {
            Accept(stamp);
            _failureReported = false;
        }

        private void Accept(ConfigFileStamp stamp)
        {
            // Accepting a missing-file stamp clears HasAcceptedStamp, so a file that appears later
            // always reloads.
            _hasAcceptedStamp = stamp.Exists;
            _length = stamp.Length;
            _writeTicks = stamp.WriteTicks;
        }
    }
}
