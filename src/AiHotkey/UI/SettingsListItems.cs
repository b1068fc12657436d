using System.Windows;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Settings;

namespace AiHotkey.UI;

/// <summary>One row in the hotkeys list.</summary>
public sealed class HotkeyRowItem
{
    public required HotkeyAction Action { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Detail { get; init; }
    public bool Enabled { get; init; }
    public Visibility CheckVisibility { get; init; }
    public Visibility ProTag { get; init; }
    /// <summary>Opacity of the row; fully opaque by default.</summary>
    public double Opacity { get; init; } = 1.0;
    /// <summary>Warning text for the row; empty hides it.</summary>
    public string Warning { get; init; } = "";
    /// <summary>
    /// Derived from Warning, so an empty warning always collapses the line.
    /// </summary>
    public Visibility WarningVisibility => Warning.Length > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Rows are always selectable, unlike headers and placeholders, which return false so the list
    /// can tell them apart.
    /// </summary>
    public bool Selectable => true;
}

/// <summary>A section header in the hotkeys list; not selectable.</summary>
public sealed class HotkeyListHeader
{
    public required string Text { get; init; }
    public Visibility ProBadge { get; init; } = Visibility.Collapsed;
    public bool Selectable => false;
}

/// <summary>A sentence shown in the hotkeys list instead of rows, with
/// optional link text.</summary>
public sealed class HotkeyListPlaceholder
{
    public required string Text { get; init; }
    public string LinkText { get; init; } = "";
    public bool Selectable => false;
}

public sealed record ProviderChoice(ProviderDescriptor Descriptor, string Label);
public sealed record TierChoice(ServiceTier Tier, string Label);
