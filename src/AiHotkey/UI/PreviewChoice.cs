namespace AiHotkey.UI;

/// <summary>What the user did with a preview; closing the window counts as Cancel.</summary>
public enum PreviewChoice
{
    Cancel,
    Replace,
    Copy
}
