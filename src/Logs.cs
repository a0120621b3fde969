/*
 * Wraps the BepInEx log source handed to Setup. Every method is a no-op until Setup runs, and null
 * data is logged as an empty string. LogMessage, LogNotice and LogSuccess all write at info level.
 * LogException passes the exception object itself to error level.
 */
using BepInEx.Logging;

namespace Solrelix.ItemMarker
{
    internal static class Logs
    {
        private static ManualLogSource _logger;
        public static void Setup(ManualLogSource logger) => _logger = logger;

        public static void LogDebug(object data) => _logger?.LogDebug(data?.ToString() ?? string.Empty);
        public static void LogInfo(object data) => _logger?.LogInfo(data?.ToString() ?? string.Empty);
        public static void LogWarning(object data) => _logger?.LogWarning(data?.ToString() ?? string.Empty);
        public static void LogError(object data) => _logger?.LogError(data?.ToString() ?? string.Empty);
        public static void LogMessage(object data) => _logger?.LogInfo(data?.ToString() ?? string.Empty);
        public static void LogNotice(object data) => _logger?.LogInfo(data?.ToString() ?? string.Empty);
        public static void LogSuccess(object data) => _logger?.LogInfo(data?.ToString() ?? string.Empty);
        public static void LogException(System.Exception ex) => _logger?.LogError(ex);
    }
}
