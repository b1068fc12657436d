namespace AiHotkey.Core.Licensing;

/// <summary>What a verified license key says.</summary>
/// <param name="LicenseId">The shop's id for this license, used in upgrade links and the log.</param>
/// <param name="Edition">Standard or Pro.</param>
/// <param name="Window">When the key may activate; null for a key from an earlier version, which carried none.</param>
public sealed record LicenseInfo(string LicenseId, LicenseEdition Edition, ActivationWindow? Window);
