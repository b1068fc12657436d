/*
 * Writes through FileLog into a throwaway folder and reads the file back. It checks that
 * registered secrets are masked in messages and exception text, that Debug lines need
 * DiagnosticsEnabled, and that the file rolls over into numbered older copies.
 */
using AiHotkey.Core.Logging;

namespace AiHotkey.Core.Tests;

public sealed class LogTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "log-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Removes the folder together with every rolled copy.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SecretsAreRedactedAndDebugNeedsDiagnostics()
    {
        var log = new FileLog(_folder);
        log.AddSecret("sk-live-secret-value");
        // "short" is registered too, yet "a short word" stays readable, so a value this short is
        // not masked.
        log.AddSecret("short");

        log.Error("Request failed with key sk-live-secret-value", new InvalidOperationException("echo sk-live-secret-value"));
        log.Info("a short word");
        // Written before DiagnosticsEnabled is set, so it is dropped.
        log.Debug("hidden line");
        log.DiagnosticsEnabled = true;
        log.Debug("shown line");

        string text = File.ReadAllText(log.FilePath);
        Assert.DoesNotContain("sk-live-secret-value", text);
        Assert.Contains("key [REDACTED]", text);
        Assert.Contains("a short word", text);
        Assert.DoesNotContain("hidden line", text);
        Assert.Contains("[DEBUG] shown line", text);
    }

    [Fact]
    public void TheLogRollsOverKeepingThreeOlderFiles()
    {
        var log = new FileLog(_folder);
        // Ten entries of about 600,000 characters each. The current file stays under 1.3 million
        // bytes, only .1 to .3 remain, and the newest entry, "9…", is last.
        string big = new('x', 600_000);
        for (int i = 0; i < 10; i++)
            log.Info(i + big);

        Assert.True(new FileInfo(log.FilePath).Length < 1_300_000);
        Assert.True(File.Exists(log.FilePath + ".3"));
        Assert.False(File.Exists(log.FilePath + ".4"));
        Assert.StartsWith("9", File.ReadAllText(log.FilePath).Split("[INFO] ")[^1]);
    }
}
