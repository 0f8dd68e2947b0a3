namespace Jalnovo.Api.Platform;

/// <summary>The server's log: one file a day, <c>jalnovo-yyyyMMdd.log</c>, in Jalnovo:LogDirectory (the
/// diagnostics archive collects them by that name). Files open shared, so they can be read while written.</summary>
public sealed class DailyFileLoggerProvider(string directory, TimeProvider clock) : ILoggerProvider
{
    private readonly object _gate = new();

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName);

    public void Dispose() { }

    private void Write(string category, LogLevel level, string message, Exception? error)
    {
        var now = clock.GetLocalNow();
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}{(error is null ? "" : Environment.NewLine + error)}{Environment.NewLine}";
        lock (_gate)
        {
            Directory.CreateDirectory(directory);
            using var file = new FileStream(Path.Combine(directory, $"jalnovo-{now:yyyyMMdd}.log"), FileMode.Append,
                FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            using var writer = new StreamWriter(file);
            writer.Write(line);
        }
    }

    private sealed class Logger(DailyFileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
