/*
 * Standard and Pro editions; Product holds their prices and summaries.
 */
namespace AiHotkey.Core.Licensing;

public enum LicenseEdition
{
    Standard,
    Pro
}
