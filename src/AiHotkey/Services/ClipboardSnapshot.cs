namespace AiHotkey.Services;

/// <summary>
/// The user's clipboard as it was, every memory format copied out byte for byte, so it can be put
/// back after the selection was copied and after the paste.
/// </summary>
/// <param name="Formats">Each clipboard format with its data, in the order the owner offered them.</param>
public sealed record ClipboardSnapshot(IReadOnlyList<(uint Format, byte[] Data)> Formats);
