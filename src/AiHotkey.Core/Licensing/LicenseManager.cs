using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AiHotkey.Core.Logging;

namespace AiHotkey.Core.Licensing;

/// <summary>
/// The trial clock and the activated license. The trial anchors are kept in every storage location; the earliest first-run day and the latest last-seen day
/// are the ones used, and every evaluation writes both back to all locations, so the days elapsed never fall.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Record names are storage keys, so changing a value orphans records already written under the
    /// old one.
    /// </summary>
    public const string TrialRecordName = "ts";
    public const string LicenseKeyName = "license";
    public const string ActivationRecordName = "activation";

    /// <summary>Returned by <see cref="Activate"/> when the user has not agreed to the End User Licence Agreement in the same action.</summary>
    public const string EulaRequiredMessage = "Tick \"I agree to the End User Licence Agreement\" first.";

    /// <summary>Shown when this key's activation window has run out.</summary>
    public const string ExpiredMessage =
        "This activation key has expired, so it can no longer activate AI Hotkey on a new PC or a reinstall. Email support@vendor.example for another activation attempt.";

    /// <summary>The issue date is ahead of this PC's clock, so the window has not opened.</summary>
    public const string NotYetValidMessage =
        "This activation key isn't valid yet. Check that this computer's date, time and time zone are correct, then try again.";

    /// <summary>Shown for a key that carries no activation window.</summary>
    public const string LegacyKeyMessage =
        "This key is from an earlier version of AI Hotkey and can't activate this version. Email support@vendor.example and we'll send you a new activation key.";

    /// <summary>Shown when a key is on this version's revocation list.</summary>
    public const string BlockedMessage =
        "This license key can't be used with this version of AI Hotkey. If you think that's a mistake, email support@vendor.example.";

    /// <summary>Wording of the prompt that precedes <see cref="Deactivate"/>.</summary>
    public const string DisableKeyPrompt =
        "Disable this key on this computer? After you disable it, this copy will no longer be activated. You may not be able to use this same key again. If it will not activate, email support@vendor.example for another activation attempt.";

    // Invariant, second-precision and UTC so the same instant always reads back as the same text on any machine.
    private const string InstantFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    // Record format version and field separator shared by the trial and activation records.
    private const string Version = "1";
    private const char Separator = '|';

    /// <summary>
    /// Order matters for reads: the first usable activation record or key found wins.
    /// </summary>
    private readonly IReadOnlyList<ILicenseStorage> _stores;
    private readonly byte[] _machineSecret;
    private readonly ECDsa _publicKey;
    private readonly Func<DateTime> _utcNow;
    private readonly ILog _log;
    private readonly IReadOnlySet<string> _blocklist;

    /// <param name="stores">Storage locations in priority order; every write goes to all of them.</param>
    /// <param name="machineSecret">The per-install secret that keys the record tags.</param>
    /// <param name="publicKey">The verification key from <see cref="LicensePublicKey"/>.</param>
    /// <param name="log">Where problems with stored records are noted.</param>
    /// <param name="utcNow">Clock seam; <see cref="DateTime.UtcNow"/> by default.</param>
    /// <param name="blocklist">Revoked key payload hashes; defaults to <see cref="KeyBlocklist"/>'s shipped list.</param>
    public LicenseManager(IReadOnlyList<ILicenseStorage> stores, byte[] machineSecret, ECDsa publicKey, ILog log,
        Func<DateTime>? utcNow = null, IReadOnlySet<string>? blocklist = null)
    {
        _stores = stores;
        _machineSecret = machineSecret;
        _publicKey = publicKey;
        _log = log;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Copied into a case-insensitive set, so hashes match whatever case the list or the
        // computed hash uses.
        _blocklist = new HashSet<string>(blocklist ?? KeyBlocklist.Shipped, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The current licensing state. Without a valid license, the trial record is read and written back to every location as a side effect.
    /// </summary>
    public LicenseState Evaluate()
    {
        // A valid license short-circuits the trial, and the trial record is then neither read nor
        // rewritten.
        var created = LoadLicense();
        if (created is not null)
            return new LicenseState(LicenseStatus.Licensed, 0, created);

        // The day is taken in UTC, so a time-zone change alone does not shift the trial day.
        var today = DateOnly.FromDateTime(_utcNow());
        var (created0, remembered, damaged) = ReadTrial();

        // Backdated by the trial and grace days, so a damaged record ends the trial at once instead of restarting it.
        created0 ??= damaged ? today.AddDays(-17) : today;   // A damaged AI Hotkey file is not a first run.
        if (damaged) _log.Warn("Trial record failed verification; trial treated as ended.");

        // The later of the remembered and the current day, so turning the clock back wins no days back.
        var lastSeen = remembered is { } r && r > today ? r : today;
        // Written back even when unchanged, so every location is refilled with the merged anchors.
        WriteTrial((DateOnly)created0, lastSeen);

        // Example: first run on day 100 and last seen on day 110 gives 10 days passed, Trial with
        // 4 left; day 115 gives Grace with 2 left; day 117 or later gives Expired.
        var daysPassed = lastSeen.DayNumber - created0.Value.DayNumber;
        return daysPassed switch
        {
            < Product.TrialDays => new LicenseState(LicenseStatus.Trial, Product.TrialDays - daysPassed, null),
            < Product.TrialDays + Product.GraceDays => new LicenseState(
                LicenseStatus.Grace,
                Product.TrialDays + Product.GraceDays - daysPassed,
                null),
            _ => new LicenseState(LicenseStatus.Expired, 0, null)
        };
    }

    /// <summary>
    /// Activates the key — on a new PC or a reinstall, as well as the first time — then writes it and the proof of activation to every location.
    /// Returns null on success, otherwise a message to show the user. <paramref name="eulaAcceptedAtUtc"/> is the moment the current End User Licence Agreement was
    /// agreed to; it travels in the activation record, and activation is refused in its absence.
    /// </summary>
    public string? Activate(string? key, DateTime? eulaAcceptedAtUtc)
    {
        // Checked before the key, so the agreement message wins even when the key is also bad.
        if (eulaAcceptedAtUtc is null)
            return EulaRequiredMessage;

        var license = LicenseKey.Verify(key, _publicKey, out var error);
        if (license is null)
            return error;

        // The revocation list, then the window; the license signature is established before either speaks.
        var payloadHash = LicenseKey.PayloadHash(key!);
        if (_blocklist.Contains(payloadHash))
        {
            _log.Warn($"Refused a blocklisted key (id {license.LicenseId}).");
            return BlockedMessage;
        }

        var window = license.Window;
        if (window is null)
            return LegacyKeyMessage;

        var now = _utcNow();
        // Checked before Contains so a clock behind the issue date gets its own message rather
        // than the expired one.
        if (now < window.IssuedAtUtc) return NotYetValidMessage;
        if (!window.Contains(now)) return ExpiredMessage;

        // Five fields in this order; TryParseActivation rejects any other count or order.
        string[] fields =
        [
            Version,
            payloadHash,
            Instant(now),
            Product.EulaDate,
            Instant((DateTime)eulaAcceptedAtUtc)
        ];
        var body = string.Join(Separator, fields);
        // The tag is appended after the last separator, which is where both parsers split it off.
        var stored = body + Separator + Mac(body);
        // The compact form is what LoadLicense later reads and verifies.
        var compact = LicenseKey.Compact(key!);

        // Every location, so a damaged copy in one of them does not lose the activation.
        foreach (var store in _stores)
        {
            // Each location fails on its own; one failing write does not stop the others or the
            // success result.
            try
            {
                store.Write(LicenseKeyName, compact);
                store.Write(ActivationRecordName, stored);
            }
            catch (Exception ex) { _log.Warn("Could not store license in one location: " + ex.Message); }
        }

        _log.Info($"License activated (id {license.LicenseId}; EULA of {Product.EulaDate} accepted).");
        return null;
    }

    /// <summary>
    /// Disables the stored key by clearing both the key and the activation record from every location.
    /// The caller is responsible for asking the user first (<see cref="DisableKeyPrompt"/>).
    /// </summary>
    public void Deactivate()
    {
        // Each location is cleared independently, so a failure in one still clears the rest.
        foreach (var store in _stores)
        {
            try
            {
                store.Write(LicenseKeyName, null);
                store.Write(ActivationRecordName, null);
            }
            catch (Exception ex)
            {
                _log.Warn("Could not remove license from one location: " + ex.Message);
            }
        }

        _log.Info("License key disabled on this computer.");
    }

    /// <summary>
    /// The recorded activation — its moment, and the End User Licence Agreement accepted with it — or null when there is none or the record is damaged.
    /// </summary>
    public ActivationRecord? ReadActivation()
    {
        foreach (var store in _stores)
        {
            string? raw;
            // An unreadable location is skipped silently, and the next one is tried.
            try { raw = store.Read(ActivationRecordName); }
            catch { continue; }
            if (string.IsNullOrEmpty(raw)) continue;
            // A damaged record here is passed over, so a later location can still supply a valid
            // one.
            if (TryParseActivation(raw, out var record))
                return record;
        }
        return null;
    }

    /// <summary>
    /// The key to honour: the first stored copy that still verifies, is not blocklisted, and - when it carries an activation window - is matched by
    /// the activation record (same payload, by hash).
    /// </summary>
    private LicenseInfo? LoadLicense()
    {
        foreach (var store in _stores)
        {
            string? raw;
            try { raw = store.Read(LicenseKeyName); }
            catch { continue; }
            if (string.IsNullOrWhiteSpace(raw)) continue;

            // Verification runs on every stored copy, so a copy altered in one location just falls
            // through to the next.
            var verified = LicenseKey.Verify(raw, _publicKey, out _);
            if (verified is null) continue;

            var payloadHash = LicenseKey.PayloadHash(raw);
            if (_blocklist.Contains(payloadHash))
            {
                // Logged only; the next stored copy is tried.
                _log.Warn("Stored license " + verified.LicenseId + " is on this version's blocklist; not licensed.");
                continue;
            }

            // Keys without an activation window need no activation record.
            if (verified.Window is null) return verified;
            // The activation must carry this key's own payload hash; a record from another key
            // does not count.
            if (ReadActivation() is { } record && string.Equals(record.PayloadHash, payloadHash, StringComparison.OrdinalIgnoreCase))
                return verified;
        }
        return null;
    }

    // -- Activation record ------------------------------------------------------------------------

    /// <summary>Parses and verifies an activation record. False means damaged, hand-edited, or carrying unknown fields.</summary>
    private bool TryParseActivation(string raw, out ActivationRecord? record)
    {
        record = null;
        // LastIndexOf, because the body itself contains separators and only the tag follows the
        // last one.
        var split = raw.LastIndexOf('|');
        if (split < 0) return false;

        var body = raw[..split];
        // Fixed-time comparison of the encoded tags; unequal lengths simply compare as false.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(body)), Encoding.ASCII.GetBytes(raw[(split + 1)..])))
            return false;

        var fields = body.Split('|');
        // The version and field count must match exactly, so records with extra fields are
        // refused.
        if (fields.Length != 5 || fields[0] != Version
            || !TryInstant(fields[2], out var at) || !TryInstant(fields[4], out var eulaAt))
            return false;

        record = new ActivationRecord(fields[1], at, fields[3], eulaAt);
        return true;
    }

    /// <summary>The fixed-width UTC instant used in the activation record.</summary>
    private static string Instant(DateTime utc) => utc.ToString(InstantFormat, CultureInfo.InvariantCulture);

    /// <summary>Reads back an instant; false on anything but the exact fixed-width form.</summary>
    internal static bool TryInstant(string text, out DateTime utc) =>
        DateTime.TryParseExact(text, InstantFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);

    // -- Trial record -----------------------------------------------------------------------------

    /// <summary>
    /// The trial anchors across every location. The creation day is the earliest found and the last-seen day the latest found.
    /// A location that cannot be read is skipped; a record that fails verification is skipped and reported as damage only when no location holds a valid one.
    /// </summary>
    private (DateOnly? Created, DateOnly? LastSeen, bool Damaged) ReadTrial()
    {
        DateOnly? created = null;
        DateOnly? lastSeen = null;
        var damaged = false;

        foreach (var store in _stores)
        {
            string? raw;
            try { raw = store.Read(TrialRecordName); }
            catch { continue; }
            // Both null and empty mean nothing is stored here.
            if (string.IsNullOrEmpty(raw)) continue;   // A location understood to hold nothing is not evidence of damage.

            if (!TryParseTrial(raw, out var first, out var last))
            {
                // Damage is only reported when no location has a valid record; see the return
                // below.
                damaged = true;
                continue;
            }

            // The earliest first-run and the latest last-seen across locations, so an older valid
            // copy wins over a reset one.
            if (created is null || first < created) created = first;
            if (lastSeen is null || last > lastSeen) lastSeen = last;
        }
        return (created, lastSeen, damaged && created is null);
    }

    /// <summary>
    /// Writes the trial anchors to every location, so a user who clears one storage location cannot restart the trial; a location that cannot be written is skipped with a warning.
    /// </summary>
    private void WriteTrial(DateOnly firstRun, DateOnly lastSeen)
    {
        // Dates are written as yyyy-MM-dd in the same layout that TryParseTrial demands.
        var body = $"{Version}|{firstRun:yyyy-MM-dd}|{lastSeen:yyyy-MM-dd}";
        var stored = body + Separator + Mac(body);

        foreach (var store in _stores)
        {
            try { store.Write(TrialRecordName, stored); }
            catch (Exception ex) { _log.Warn("Could not store trial record in one location: " + ex.Message); }
        }
    }

    /// <summary>Parses and verifies a trial record. False means damaged, hand-edited, or carrying unknown fields.</summary>
    private bool TryParseTrial(string raw, out DateOnly first, out DateOnly last)
    {
        first = last = default;
        var split = raw.LastIndexOf('|');
        if (split < 0) return false;

        var body = raw[..split];
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Mac(body)), Encoding.ASCII.GetBytes(raw[(split + 1)..])))
            return false;

        var fields = body.Split('|');
        // Exactly three fields, the current version, and two dates in the exact format; anything
        // else counts as damage.
        return fields.Length == 3 && fields[0] == Version
            && DateOnly.TryParseExact(fields[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out first)
            && DateOnly.TryParseExact(fields[2], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out last);
    }

    /// <summary>Short tamper-deterrence tag over a record, keyed by this install's secret and base64url-encoded.</summary>
    private string Mac(string body)
    {
        // The HMAC key is the per-install secret, so records copied from another install fail
        // verification.
        var tag = HMACSHA256.HashData(_machineSecret, Encoding.UTF8.GetBytes(body));
        // The tag is truncated to 16 of 32 bytes, which encodes to 22 base64url characters with no
        // padding and no separator character.
        return Base64Url.EncodeToString(tag.AsSpan(0, 16));
    }
}
