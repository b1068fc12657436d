namespace AiHotkey.Core.Licensing;

/// <summary>One place the license and trial records can live.</summary>
public interface ILicenseStorage
{
    /// <summary>The raw record stored under <paramref name="name"/>, or null when this location holds nothing for it.</summary>
    string? Read(string name);

    /// <summary>Stores (or, with a null value, removes) the raw record under <paramref name="name"/>.</summary>
    void Write(string name, string? value);
}
