// Stand-in for BepInEx 6 logging: ManualLogSource writing to the console and raising LogEvent.
namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Error,
        Warning,
        Message,
        Info,
        Debug,
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, object source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public object Source { get; }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        private void Log(LogLevel level, object data)
        {
            // This stub also writes straight to the console, while in BepInEx the source only
            // raises LogEvent and listeners print it.
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
    }
}
