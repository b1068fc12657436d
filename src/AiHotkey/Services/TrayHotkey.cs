/*
 * Immutable record holding one hotkey entry's id, label, and checked, available and pro flags,
 * compared by value.
 */
namespace AiHotkey.Services;

public sealed record TrayHotkey(string Id, string Label, bool Checked, bool Available, bool IsPro);
