/*
 * Writing null removes the name, so a cleared location reads back like one never written. Values
 * is public so tests can wipe or edit records.
 */
using AiHotkey.Core.Licensing;

namespace AiHotkey.Core.Tests;

internal sealed class MemoryStorage : ILicenseStorage
{
    public Dictionary<string, string> Values { get; } = [];

    public string? Read(string name) => Values.GetValueOrDefault(name);

    public void Write(string name, string? value)
    {
        if (value is null) Values.Remove(name);
        else Values[name] = value;
    }
}
