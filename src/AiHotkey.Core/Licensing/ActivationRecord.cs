namespace AiHotkey.Core.Licensing;

/// <summary>The proof of one activation, as stored beside the key.</summary>
/// <param name="PayloadHash">The activated key's payload hash, tying the record to that key.</param>
/// <param name="ActivatedAtUtc">When the key was activated here.</param>
/// <param name="EulaDate">The version of the End User Licence Agreement agreed to.</param>
/// <param name="EulaAcceptedAtUtc">When the user agreed to it.</param>
public sealed record ActivationRecord(string PayloadHash, DateTime ActivatedAtUtc, string EulaDate, DateTime EulaAcceptedAtUtc);
