/*
 * Turns command outcomes into the one chat line a player sees, or null when nothing should be
 * printed. Each builder that takes an entry point returns null unless the command was typed, so
 * other entry points stay silent. OutputLineCount then counts one line only for typed, non-null
 * text. Every rejection line ends with the shared Usage string.
 */
namespace Solrelix.ItemMarker.Framework
{
    /// <summary>The mod's one output decision surface.</summary>
    public static class SessionMarkOutput
    {
        public const string Usage = "NB [-A] [-P] [-R] [FILTERS] [ZONE_n]";

        public static string RejectionLine(SessionMarkRejection rejection)
        {
            // A rejection value not listed here falls back to the plain usage line.
            switch (rejection)
            {
                case SessionMarkRejection.TimeoutNotSupported:
                    return "NB: -T is not supported; session markers last this expedition only. " +
                           "Usage: " + Usage;
                case SessionMarkRejection.UnknownOption:
                    return "NB: unknown option. Usage: " + Usage;
                case SessionMarkRejection.ZoneRepeated:
                    return "NB: only one zone may be named. Usage: " + Usage;
                case SessionMarkRejection.ZoneInvalid:
                    return "NB: ZONE_n must be a positive number. Usage: " + Usage;
                case SessionMarkRejection.ResetWithArguments:
                    return "NB: -R clears and takes no other argument. Usage: " + Usage;
                default:
                    return "NB: usage: " + Usage;
            }
        }

        public static string Result(SessionMarkEntryPoint entryPoint, int hitCount)
        {
            if (entryPoint != SessionMarkEntryPoint.Typed)
                return null;
            // Negative counts are clamped, so a hit count of -3 prints "NB: 0 marked".
            return "NB: " + (hitCount < 0 ? 0 : hitCount) + " marked";
        }

        public static string Rejection(SessionMarkEntryPoint entryPoint, SessionMarkRejection rejection)
        {
            if (entryPoint != SessionMarkEntryPoint.Typed)
                return null;
            return RejectionLine(rejection);
        }

        public static string Failure(SessionMarkEntryPoint entryPoint)
        {
            if (entryPoint != SessionMarkEntryPoint.Typed)
                return null;
            return "NB: the command could not be completed; nothing was marked";
        }

        public static string ZoneUnresolved(SessionMarkEntryPoint entryPoint, SessionMarkZoneStatus status)
        {
            if (entryPoint != SessionMarkEntryPoint.Typed)
                return null;
            // Only Ambiguous gets its own wording; every other status is reported as no zone
            // carrying that number.
            return status == SessionMarkZoneStatus.Ambiguous
                ? "NB: that zone number is ambiguous in this level; it was not scanned"
                : "NB: no zone of this level carries that number";
        }

        /// <summary>Marks applied for a remote sender produce no line.</summary>
        public static string RemoteResult(int appliedCount) => null;

        public static int OutputLineCount(SessionMarkEntryPoint entryPoint, string text)
        {
            // A typed command with null text counts zero lines, and so does any other entry point
            // whatever its text.
            return entryPoint == SessionMarkEntryPoint.Typed && text != null ? 1 : 0;
        }
    }
}
