/*
 * Gives each derived type T one shared logger, created on first use of Current, that appends
 * timestamped, leveled lines to a per-type file, one line per call, under a lock.
 */
namespace Alvario.Modules.Logging.Loggers;

using System;
using System.IO;

/// <summary>
/// One logger per type, appending timestamped lines to a file named after it in the local
/// application data folder.
/// </summary>
public abstract class LoggerBase<T>
    where T : LoggerBase<T>, new()
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first calls still create one instance per
    /// T; new() requires T to have a public parameterless constructor.
    /// </summary>
    private static readonly Lazy<T> CurrentLogger = new Lazy<T>(() => new T());

    private readonly object synchronizeObject = new object();

    protected LoggerBase()
    {
        this.LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), typeof(T).Name + ".log");
    }

    public static T Current => CurrentLogger.Value;

    public string LogFile { get; }

    public void LogInfo(string message)
    {
        this.Write("INFO", message, null);
    }

    public void LogInfo(string message, Exception exception)
    {
        this.Write("INFO", message, exception);
    }

    public void LogError(string message, Exception exception)
    {
        this.Write("ERROR", message, exception);
    }

    private void Write(string level, string message, Exception? exception)
    {
        // Local time to the millisecond, then level and message; an exception is appended through
        // its ToString, which includes the stack trace.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        if (exception != null)
        {
            line += $" {exception}";
        }

        lock (this.synchronizeObject)
        {
            // Creates the folder if it is missing, then opens, appends to and closes the file for
            // each line.
            Directory.CreateDirectory(Path.GetDirectoryName(this.LogFile));
            File.AppendAllText(this.LogFile, line + Environment.NewLine);
        }
    }
}
