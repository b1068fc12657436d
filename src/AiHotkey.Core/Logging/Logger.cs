using System.Collections.Concurrent;
using System.Text;

namespace AiHotkey.Core.Logging;

/// <summary>
/// Discards every message and ignores secrets. DiagnosticsEnabled is stored but has no effect.
/// </summary>
public sealed class NullLog : ILog
{
    public static readonly NullLog Instance = new();

    public bool DiagnosticsEnabled { get; set; }

    public void Info(string message) { }
    public void Warn(string message) { }
    public void Error(string message, Exception? ex = null) { }
    public void Debug(string message) { }
    public void AddSecret(string secret) { }
}

/// <summary>
/// Writes a small local log to aihotkey.log in the given folder.
///
/// Provider errors can echo request data, so anything registered with <see cref="AddSecret"/> is
/// replaced with [REDACTED] before a line is written. Information and Warning lines always reach the file;
/// Debug lines, which can hold request and response data, are written only when diagnostics are on.
/// The file is rolled over near 1 MB and the three newest older files are kept.
/// </summary>
public sealed class FileLog : ILog
{
    /// <summary>
    /// Size is checked before each append, so the file can pass 1 MB by one line before it rolls.
    /// </summary>
    private const long MaxBytes = 1_000_000;
    private const int KeepFiles = 3;

    private readonly string _path;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, byte> _secrets = new();

    public FileLog(string directory)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "aihotkey.log");
    }

    public string FilePath => _path;

    public bool DiagnosticsEnabled { get; set; }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}{Environment.NewLine}{ex}");

    public void Debug(string message)
    {
        if (DiagnosticsEnabled)
            Write("DEBUG", message);
    }

    public void AddSecret(string secret)
    {
        // Values shorter than 8 characters are not registered, so short common strings are never
        // blanked throughout the log.
        if (!string.IsNullOrEmpty(secret) && secret.Length >= 8)
            _secrets.TryAdd(secret, 0);
    }

    internal string Redact(string text)
    {
        // Matching is ordinal and case-sensitive, so a secret echoed in another case is not
        // replaced.
        foreach (string secret in _secrets.Keys)
            text = text.Replace(secret, "[REDACTED]", StringComparison.Ordinal);

        return text;
    }

    private void Write(string level, string message)
    {
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Redact(message)}{Environment.NewLine}";

        lock (_gate)
        {
            try
            {
                // Rolling inside the lock stops two writers from both rotating the same file.
                RollIfNeeded();
                File.AppendAllText(_path, line, Encoding.UTF8);
            }
            catch
            {
                // Logging must never be the reason a hotkey stops working.
            }
        }
    }

    private void RollIfNeeded()
    {
        var info = new FileInfo(_path);
        if (!info.Exists || info.Length < MaxBytes)
            return;

        // Shifts run from the oldest down (.2 → .3, then .1 → .2), so no file is overwritten
        // before it has moved. The old .3 is dropped.
        for (int i = KeepFiles - 1; i >= 1; i--)
        {
            string older = $"{_path}.{i}";
            if (File.Exists(older))
                File.Move(older, $"{_path}.{i + 1}", overwrite: true);
        }

        File.Move(_path, _path + ".1", overwrite: true);
    }
}
