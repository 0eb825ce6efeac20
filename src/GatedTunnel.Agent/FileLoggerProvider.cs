using System.Text;
using Microsoft.Extensions.Logging;

namespace GatedTunnel.Agent;

/// <summary>
/// Appends one line per event to a file—dependency-free, so the service needs no
/// logging library for what is a daily roll and a size cap.
/// </summary>
public sealed class FileLoggerProvider(string path, LogLevel minimum = LogLevel.Information)
    : ILoggerProvider
{
    private readonly LogLevel _minimum = minimum;
    private readonly object _lock = new();
    private StreamWriter? _writer;

    /// <summary>
    /// The live file is bounded so a service that runs for months cannot fill its
    /// own disk—checked per write, cheap at this volume.
    /// </summary>
    private const long RollAt = 5 * 1024 * 1024;

    /// <summary>The day the open file belongs to, so the daily roll needs no timer.</summary>
    private DateOnly _day;

    /// <summary>
    /// Only the last segment of the category is kept, so "GatedTunnel.Agent.Worker" logs as
    /// "Worker".
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this, Shorten(categoryName));

    public void Dispose()
    {
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private static string Shorten(string category)
    {
        var dot = category.LastIndexOf('.');
        return dot < 0 ? category : category[(dot + 1)..];
    }

    private void Write(LogLevel level, string category, string message, Exception? ex)
    {
        // The line is formatted before taking the lock, so the lock covers only file work.
        var line = new StringBuilder(160)
            .Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"))
            .Append(' ').Append(Level(level)).Append(' ')
            .Append(category).Append(": ").Append(message);
        if (ex is not null) line.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);

        lock (_lock)
        {
            try
            {
                // Days are taken in UTC, like the timestamps, so the roll happens at UTC midnight
                // rather than local midnight.
                var today = DateOnly.FromDateTime(DateTime.UtcNow);

                if (_writer is null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);

                    // A stale live file from an earlier day is renamed before it is
                    // reopened, so the roll, the size cap and the retention sweep
                    // all see it. Today's file from earlier today is simply resumed.
                    if (File.Exists(path))
                    {
                        // The file's last write time decides which day a leftover file belongs to.
                        var day = DateOnly.FromDateTime(File.GetLastWriteTimeUtc(path));
                        if (day < today) Rotate(day);
                    }

                    // FileShare.Read lets the log be read while the service holds it open.
                    // AutoFlush puts each line in the file before the lock is released.
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                    _day = today;
                }
                else if (today != _day)
                {
                    // The long-lived service crosses midnight without ever reopening
                    // the file, so the roll had to be noticed here or the day's lines
                    // piled into the previous day's file indefinitely.
                    _writer.Dispose();
                    _writer = null;
                    // The file is named for the day it was opened, which is the day its lines were
                    // written.
                    Rotate(_day);

                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read)) { AutoFlush = true };
                    _day = today;
                }

                _writer.WriteLine(line.ToString());

                // The size is checked after the write, so the file can pass 5,242,880 bytes by one
                // line before it is moved aside. The next write then opens a fresh file.
                if (_writer.BaseStream.Length > RollAt)
                {
                    _writer.Dispose();
                    _writer = null;

                    // One older segment is kept; it replaces any earlier one.
                    File.Move(path, path + ".1", overwrite: true);
                }
            }
            catch (IOException) { /* a log line never takes the service down */ }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Moves the live file aside under the day it was written. A collision appends a
    /// counter rather than overwriting, so a crash loop cannot destroy a busy day.
    /// </summary>
    private void Rotate(DateOnly day)
    {
        var dir = Path.GetDirectoryName(path)!;
        var dest = Path.Combine(dir, $"service-{day:yyyy-MM-dd}.log");

        try
        {
            if (!File.Exists(path)) return;
            if (!File.Exists(dest))
            {
                File.Move(path, dest);
                return;
            }

            // Counters run from 1 to 999. If all are taken, the live file stays in place and is
            // appended to on reopen.
            for (var n = 1; n < 1000; n++)
            {
                var alt = Path.Combine(dir, $"service-{day:yyyy-MM-dd}.{n}.log");
                if (File.Exists(alt)) continue;
                File.Move(path, alt);
                return;
            }
        }
        catch (IOException) { } // best-effort only
        catch (UnauthorizedAccessException) { }
    }

    private static string Level(LogLevel l) => l switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???",
    };

    private sealed class Logger(FileLoggerProvider owner, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded, and null is a permitted return.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state)
            where TState : notnull => null;

        /// <summary>
        /// None sorts above Critical in LogLevel, so it must be excluded here or it would pass the
        /// minimum check.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= owner._minimum;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                owner.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
