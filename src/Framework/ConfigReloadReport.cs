using System;
using System.Globalization;

namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// Builds the single-line status texts for a reload's success or failure.
    /// </summary>
    public static class ConfigReloadReport
    {
        public const string SuccessPrefix = "[DIAG] config reloaded:";
        public const string FailurePrefix = "config reload failed; the values already in effect stay and the next poll retries: ";

        /// <summary>
        /// Formats the single-line success status. Raw floats in "0.###" style,
        /// with fixed invariant culture so the text is identical on every machine.
        /// </summary>
        public static string Success(float opacityMultiplier, float iconScaleMultiplier)
        {
            // "0.###" keeps at most three decimals: 0.75 gives "0.75", 1.23456 gives "1.235" and 1
            // gives "1".
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} opacity={1:0.###} iconScale={2:0.###}",
                SuccessPrefix,
                opacityMultiplier,
                iconScaleMultiplier);
        }

        /// <summary>
        /// Formats the single-line failure status (sent when a reload is rejected).
        /// </summary>
        public static string Failure(Exception exception)
        {
            // A null exception still produces a line, with a placeholder after the prefix.
            return FailurePrefix + (exception?.ToString() ?? "<no exception>");
        }
    }
}
