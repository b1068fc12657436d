/*
 * Drives LicenseManager through trial, grace, tampering and activation against in-memory stores
 * and a clock the test moves, then checks the hotkey limits and text helpers that read the
 * resulting LicenseState. Every Manager call builds a fresh manager over the same stores, so each
 * Evaluate acts like a new start that must rebuild its view from what earlier runs wrote. Keys are
 * signed here with Issuer, which is also handed to the manager for verification, so only keys made
 * by Sign with the default signer pass the signature check.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using AiHotkey.Core.Licensing;
using AiHotkey.Core.Logging;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Tests;

public class LicenseTests
{
    /// <summary>A key pair made for this run only; the shipped public key's private half is nowhere here.</summary>
    private static readonly ECDsa Issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The same 32-byte SHA-256 value goes to every manager built here, so each one sees the same
    /// machine value as the run that wrote the stores.
    /// </summary>
    private static readonly byte[] Secret = SHA256.HashData("test machine"u8.ToArray());

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from this instant. The
    /// managers read the clock through a lambda that reads this field on each call, so assigning
    /// _now moves time for every manager, including ones already built.
    /// </summary>
    private DateTime _now = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);

    private LicenseManager Manager(params ILicenseStorage[] stores) => Manager(null, stores);

    /// <summary>
    /// The one-argument overload passes a null blocklist; only the blocked-key case supplies a set.
    /// </summary>
    private LicenseManager Manager(IReadOnlySet<string>? blocklist, params ILicenseStorage[] stores)
        => new(stores, Secret, Issuer, NullLog.Instance, () => _now, blocklist);

    private static string Sign(string payload, ECDsa? signer = null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(payload);
        // The key is base64url of the UTF-8 payload, a dot, then base64url of an ECDSA
        // P-256/SHA-256 signature over those same bytes. Passing another signer gives a
        // well-formed key whose signature does not match Issuer.
        return Base64Url.EncodeToString(bytes) + "." + Base64Url.EncodeToString((signer ?? Issuer).SignData(bytes, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Version-2 payload with id, edition, and issue and expiry instants in UTC with a literal Z.
    /// Issue is now minus issuedDaysAgo and expiry is now plus daysValid minus issuedDaysAgo, so
    /// the defaults give a key issued a day ago with 29 days left.
    /// </summary>
    private string CurrentKey(string edition = "Pro", int issuedDaysAgo = 1, int daysValid = 30) =>
        Sign($"2|LIC-7|{edition}|{_now.AddDays(-issuedDaysAgo):yyyy-MM-dd'T'HH:mm:ss'Z'}|{_now.AddDays(daysValid - issuedDaysAgo):yyyy-MM-dd'T'HH:mm:ss'Z'}");

    [Fact]
    public void TrialCountsDownThroughGraceToExpired()
    {
        var store = new MemoryStorage();
        var start = _now;

        // On empty stores the first Evaluate starts the trial at the current clock, with 14 days
        // left.
        Assert.Equal(new LicenseState(LicenseStatus.Trial, 14, null), Manager(store).Evaluate());
        _now = start.AddDays(10);
        Assert.Equal(new LicenseState(LicenseStatus.Trial, 4, null), Manager(store).Evaluate());
        _now = start.AddDays(15);
        // Day 15 is past the 14-day trial, giving Grace with 2 days left. That places the end of
        // grace at day 17, where rewriting is refused.
        Assert.Equal(new LicenseState(LicenseStatus.Grace, 2, null), Manager(store).Evaluate());
        _now = start.AddDays(17);
        Assert.False(Manager(store).Evaluate().CanRewrite);
    }

    [Fact]
    public void TurningTheClockBackWinsNoDays()
    {
        var store = new MemoryStorage();
        var start = _now;
        // The runs at day 0 and day 10 leave the latest time seen in the record. Turning the clock
        // back to day 2 still counts from day 10: 14 − 10 = 4.
        Manager(store).Evaluate();
        _now = start.AddDays(10);
        Manager(store).Evaluate();

        _now = start.AddDays(2);

        Assert.Equal(4, Manager(store).Evaluate().DaysRemaining);
    }

    [Fact]
    public void ADamagedRecordEndsTheTrial()
    {
        var store = new MemoryStorage();
        Manager(store).Evaluate();
        // Moves the readable start in the stored record a year later. The manager answers the
        // altered record with Expired, not with a longer trial.
        store.Values[LicenseManager.TrialRecordName] = store.Values[LicenseManager.TrialRecordName].Replace("2026-12-01", "2027-12-01");

        Assert.Equal(LicenseStatus.Expired, Manager(store).Evaluate().Status);
    }

    [Fact]
    public void AWipedLocationIsRefilledWithTheEarliestStart()
    {
        var kept = new MemoryStorage();
        var wiped = new MemoryStorage();
        var start = _now;
        // This first run writes the trial record to both stores.
        Manager(kept, wiped).Evaluate();
        wiped.Values.Clear();
        _now = start.AddDays(5);

        // The wiped store is listed first, yet the start still comes from the kept one: day 5 of
        // 14 leaves 9. The wiped store also gets the identical record written back.
        Assert.Equal(9, Manager(wiped, kept).Evaluate().DaysRemaining);
        Assert.Equal(kept.Values[LicenseManager.TrialRecordName], wiped.Values[LicenseManager.TrialRecordName]);
    }

    [Fact]
    public void ActivateRefusesWithAMessageTheUserCanActOn()
    {
        var manager = Manager(new MemoryStorage());
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Without an acceptance time (null), even a valid key is refused. "9|…" is properly signed
        // but has an unknown version, so it is Garbled. A version-1 payload signed by a stranger
        // fails on the signature before its version is looked at, while the same payload signed by
        // Issuer reaches the legacy-key refusal.
        Assert.Equal(LicenseManager.EulaRequiredMessage, manager.Activate(CurrentKey(), null));
        Assert.Equal(LicenseKey.BlankMessage, manager.Activate("  ", _now));
        Assert.Equal(LicenseKey.GarbledMessage, manager.Activate("not-a-key", _now));
        Assert.Equal(LicenseKey.GarbledMessage, manager.Activate(Sign("9|LIC-7|Pro"), _now));
        Assert.Equal(LicenseKey.SignatureMessage, manager.Activate(Sign("1|LIC-7|Pro", stranger), _now));
        Assert.Equal(LicenseManager.LegacyKeyMessage, manager.Activate(Sign("1|LIC-7|Pro"), _now));
        // issuedDaysAgo -1 puts the issue instant a day ahead, and 40 puts the expiry ten days
        // behind.
        Assert.Equal(LicenseManager.NotYetValidMessage, manager.Activate(CurrentKey(issuedDaysAgo: -1), _now));
        Assert.Equal(LicenseManager.ExpiredMessage, manager.Activate(CurrentKey(issuedDaysAgo: 40), _now));
        string blocked = CurrentKey();
        // The blocklist holds LicenseKey.PayloadHash values, not raw keys.
        Assert.Equal(LicenseManager.BlockedMessage,
            Manager(new HashSet<string> { LicenseKey.PayloadHash(blocked) }, new MemoryStorage()).Activate(blocked, _now));
        // None of the refusals changed stored state, so the manager is still on trial.
        Assert.Equal(LicenseStatus.Trial, manager.Evaluate().Status);
    }

    [Fact]
    public void ActivationLicensesEveryLocationUntilDeactivated()
    {
        var first = new MemoryStorage();
        var second = new MemoryStorage();
        string key = CurrentKey();
        // Pasted from an e-mail that wrapped it.
        string pasted = key[..20] + "\r\n " + key[20..];

        // The CR, LF and space inside the key are ignored. A null result means success, and the
        // activation is written to both stores.
        Assert.Null(Manager(first, second).Activate(pasted, _now));

        // 400 days is far past the key's 29 remaining days, yet the stored activation still reads
        // as Licensed, even through a manager over only the second store.
        _now = _now.AddDays(400);
        var state = Manager(second).Evaluate();
        Assert.Equal(LicenseStatus.Licensed, state.Status);
        Assert.Equal(LicenseEdition.Pro, state.License!.Edition);
        Assert.Equal(Product.EulaDate, Manager(second).ReadActivation()!.EulaDate);

        // Deactivate clears every store it is given, so no store yields an activation afterwards.
        Manager(first, second).Deactivate();
        Assert.NotEqual(LicenseStatus.Licensed, Manager(first, second).Evaluate().Status);
        Assert.Null(Manager(first).ReadActivation());
    }

    [Fact]
    public void HotkeyAccessFollowsTheLicense()
    {
        var settings = new AppSettings();
        // Adds template actions 1 to 5 after the existing Actions[0], each on Ctrl+Alt with a
        // distinct key code, making six actions.
        for (int i = 1; i < 6; i++)
        {
            var action = HotkeyAction.FromTemplate(Templates.All[i], "openai", "m");
            action.Hotkey = new HotkeySetting(HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x30 + i);
            settings.Actions.Add(action);
        }
        // The first hotkey is live even when switched off, as its fixed-on tray row shows.
        settings.Actions[0].Enabled = false;
        // Action 2 is switched off and stays out of every live list.
        settings.Actions[2].Enabled = false;
        var trial = new LicenseState(LicenseStatus.Trial, 5, null);
        var standard = new LicenseState(LicenseStatus.Licensed, 0, new LicenseInfo("L", LicenseEdition.Standard, null));
        var pro = new LicenseState(LicenseStatus.Licensed, 0, new LicenseInfo("L", LicenseEdition.Pro, null));
        var expired = new LicenseState(LicenseStatus.Expired, 0, null);

        // On trial, 0, 1, 3 and 4 are live and index 5 is parked as the one over the limit, so no
        // Pro hotkey can be added.
        Assert.Equal([0, 1, 3, 4], HotkeyAccess.Live(settings, trial).Select(a => settings.Actions.IndexOf(a)));
        Assert.True(HotkeyAccess.IsParked(settings, settings.Actions[5], trial));
        Assert.Equal(1, HotkeyAccess.ParkedCount(settings, trial));
        Assert.False(HotkeyAccess.CanAddProHotkey(settings, trial));
        // Standard and Expired leave only action 0 live. Pro runs all five that are enabled or
        // fixed on, which is every action but index 2.
        Assert.Equal([0], HotkeyAccess.Live(settings, standard).Select(a => settings.Actions.IndexOf(a)));
        Assert.Equal([0], HotkeyAccess.Live(settings, expired).Select(a => settings.Actions.IndexOf(a)));
        Assert.Equal(5, HotkeyAccess.Live(settings, pro).Count());
        Assert.True(HotkeyAccess.CanAddProHotkey(settings, pro));
        Assert.True(trial.AddsTrialMarker);
        Assert.False(pro.AddsTrialMarker);
    }

    [Fact]
    public void MarkersAndUpgradeLinksKeepTheirShape()
    {
        // The marker goes after the leading whitespace, so indentation survives.
        Assert.Equal("  [Trial Version] hi", TrialMarker.Apply("  hi"));
        // The space and slash are dropped from the license value. When nothing is left, the bare
        // upgrade URL comes back with no query.
        Assert.Equal(Product.ProUpgradeUrl + "?license=AB12x", Product.UpgradeUrlFor("AB 12/x"));
        Assert.Equal(Product.ProUpgradeUrl, Product.UpgradeUrlFor(" /?"));
    }
}
