/*
 * What LicenseManager.Evaluate reports: licensed, or the trial stage by days since first run.
 */
namespace AiHotkey.Core.Licensing;

public enum LicenseStatus
{
    Trial,
    Grace,
    Expired,
    Licensed
}
