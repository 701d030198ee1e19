/*
 * Appends timestamped lines to scanner.log in the given folder and drops entries below a minimum
 * level. Each finished line, exception text included, goes through a caller-supplied filter before
 * it is written. A lock serializes writes so concurrent callers don't interleave lines.
 */
using System;
using System.IO;

namespace CalraRex.Scanner.Core.Logging;

public enum LogLevel { Debug, Info, Warn, Error }

/// <summary>Registro de la aplicación: una línea por entrada, pasada por el filtro antes de escribirla.</summary>
public sealed class FileLogger : IDisposable
{
    private readonly object _lock = new();
    private readonly StreamWriter _writer;
    private readonly Func<string, string> _filter;
    private readonly LogLevel _minLevel;

    public FileLogger(string dir, Func<string, string> filter, LogLevel minLevel = LogLevel.Info)
    {
        Directory.CreateDirectory(dir);
        // AutoFlush puts each line on disk as soon as it is written, and opening for append keeps
        // earlier runs in the same file.
        _writer = new StreamWriter(Path.Combine(dir, "scanner.log"), append: true) { AutoFlush = true };
        _filter = filter;
        _minLevel = minLevel;
    }

    public void Write(LogLevel level, string category, string message, Exception? ex = null)
    {
        if (level < _minLevel) return;
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{category}] {message}";
        // Line endings in the stack trace are flattened so one entry stays one line.
        if (ex is not null) line += " | " + ex.ToString().ReplaceLineEndings(" ");
        // The filter sees the whole line, so it also rewrites anything inside the exception text.
        line = _filter(line);
        lock (_lock) _writer.WriteLine(line);
    }

    public void Info(string category, string message) => Write(LogLevel.Info, category, message);
    public void Warn(string category, string message, Exception? ex = null) => Write(LogLevel.Warn, category, message, ex);
    public void Error(string category, string message, Exception? ex = null) => Write(LogLevel.Error, category, message, ex);

    public void Dispose()
    {
        lock (_lock) _writer.Dispose();
    }
}
