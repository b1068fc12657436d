namespace AiHotkey.Core.Licensing;

/// <summary>
/// Where this copy stands, as <see cref="LicenseManager.Evaluate"/> found it, with the rules the app
/// reads off it kept here so the tray, the workflow and the settings page agree.
/// </summary>
/// <param name="Status">Trial, grace, expired or licensed.</param>
/// <param name="DaysRemaining">Days left in the trial or the grace period; 0 otherwise.</param>
/// <param name="License">The verified key when licensed, else null.</param>
public sealed record LicenseState(LicenseStatus Status, int DaysRemaining, LicenseInfo? License)
{
    /// <summary>Every state but Expired may rewrite.</summary>
    public bool CanRewrite => Status != LicenseStatus.Expired;

    /// <summary>Hotkeys allowed beyond the free first one: a Pro key's, a trial's, or none.</summary>
    public int AllowedProHotkeys => Status switch
    {
        LicenseStatus.Licensed => License?.Edition == LicenseEdition.Pro ? Product.MaxHotkeys - 1 : 0,
        LicenseStatus.Trial or LicenseStatus.Grace => Product.ProTrialHotkeys,
        _ => 0,
    };

    /// <summary>Results of an unlicensed copy carry a marker.</summary>
    public bool AddsTrialMarker => Status is LicenseStatus.Trial or LicenseStatus.Grace;

    /// <summary>One short line for the tray tooltip.</summary>
    public string Describe() => Status switch
    {
        LicenseStatus.Trial => $"Trial: {Days(DaysRemaining)} left",
        LicenseStatus.Grace => $"Trial ended: rewriting stops in {Days(DaysRemaining)}",
        LicenseStatus.Expired => "Trial ended: buy a license to keep rewriting",
        _ => $"Licensed ({License?.Edition ?? LicenseEdition.Standard})",
    };

    private static string Days(int days) => days == 1 ? "1 day" : $"{days} days";
}
