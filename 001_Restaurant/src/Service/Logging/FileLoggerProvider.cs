/*
 * Writes log lines from the host's logging pipeline into one text file per day in the given
 * folder. Each category gets a FileLogger that drops anything below Information, and drops
 * framework and CoreWCF chatter below Warning. It formats the line and hands it to the shared
 * provider, which appends it under one lock.
 */
namespace Restaurant.Service.Logging;

/// <summary>
/// A log in the logs folder, one file per day, to see what the station does when it is
/// unattended. Information up, without the framework's own requests.
/// </summary>
public sealed class FileLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
{
    private readonly string _directory;
    private readonly object _sync = new();

    public FileLoggerProvider(string directory)
    {
        _directory = directory;
        // A failure here is ignored; later writes then fail quietly inside Write's catch.
        try { Directory.CreateDirectory(directory); }
        catch { }
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        => new FileLogger(this, categoryName);

    internal void Write(string line)
    {
        try
        {
            // Every FileLogger writes through this one provider, so the lock keeps concurrent
            // appends from interleaving.
            lock (_sync)
            {
                // The date is read for each line, so the first write after midnight starts a new
                // file.
                var file = Path.Combine(_directory, $"service-{DateTime.Now:yyyyMMdd}.log");
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch { }
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider provider, string category)
        : Microsoft.Extensions.Logging.ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
            => logLevel >= Microsoft.Extensions.Logging.LogLevel.Information;

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel,
            Microsoft.Extensions.Logging.EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Information only from the service itself: not from the framework or CoreWCF.
            if (logLevel < Microsoft.Extensions.Logging.LogLevel.Warning &&
                category.StartsWith("Microsoft")) return;
            if (logLevel < Microsoft.Extensions.Logging.LogLevel.Warning &&
                category.StartsWith("CoreWCF")) return;
            var text = formatter(state, exception);
            // The exception's text, with its stack trace, follows the message on new lines.
            if (exception != null) text += Environment.NewLine + exception;
            provider.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {category}: {text}");
        }
    }
}
