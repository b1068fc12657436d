/*
 * Logging sink; LicenseManager reports activations with Info and stored-record problems with Warn.
 */
namespace AiHotkey.Core.Logging;

public interface ILog
{
    bool DiagnosticsEnabled { get; set; }

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? ex = null);

    void Debug(string message);

    void AddSecret(string secret);
}
