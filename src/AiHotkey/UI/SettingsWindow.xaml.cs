/*
 * Edits every hotkey action, the provider connections, the appearance, Start with Windows and the
 * licence in one window. The constructor clones the current settings into _draft. Control handlers
 * write into the selected action or its provider's connection inside that draft, and the _loading
 * flag keeps programmatic filling from writing back. Typed API keys stay in _typedKeys until Save
 * stores them. Save makes the draft current and persists it, re-registers hotkeys through the
 * applySettings callback, then clones again so later edits go to a copy. The app's hotkeys are
 * suspended while the shortcut box has focus, and licence actions re-evaluate state and apply
 * settings again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using AiHotkey.Core.Licensing;
using AiHotkey.Core.Pricing;
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Rewriting;
using AiHotkey.Core.Security;
using AiHotkey.Core.Settings;
using AiHotkey.Services;
using CheckBox = System.Windows.Controls.CheckBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace AiHotkey.UI;

/// <summary>
/// Where every hotkey is set up: its shortcut, provider, key, model and prompt. Edits go to a copy
/// of the settings, so Cancel drops them and Save replaces the settings in use in one step.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Labels for each ReplacementMode. ModeBox writes and reads its SelectedValue as a
    /// ReplacementMode.
    /// </summary>
    private static readonly Dictionary<ReplacementMode, string> Modes = new()
    {
        [ReplacementMode.AutoReplace] = "Replace the selection",
        [ReplacementMode.Preview] = "Preview, then replace or copy",
        [ReplacementMode.ClipboardOnly] = "Copy to the clipboard",
        [ReplacementMode.ShowResult] = "Show in a window",
        [ReplacementMode.Automatic] = "Replace where editable, else show in a window",
    };

    /// <summary>
    /// Save casts AppearanceBox.SelectedValue straight to AppearanceMode, so every value
    /// _draft.Appearance can hold needs an entry here.
    /// </summary>
    private static readonly Dictionary<AppearanceMode, string> Appearances = new()
    {
        [AppearanceMode.MatchWindows] = "Match Windows",
        [AppearanceMode.Light] = "Light",
        [AppearanceMode.Dark] = "Dark",
    };

    private readonly SettingsService _settings;
    private readonly HotkeyService _hotkeys;
    private readonly RewriteService _rewrite;
    private readonly PriceService _prices;
    private readonly LicenseManager _license;
    private readonly ICredentialStore _credentials;
    private readonly StartupService _startup;
    private readonly string _logDirectory;
    /// <summary>Puts the saved settings into effect (hotkeys, tray texts, theme, log) and returns the registration results.</summary>
    private readonly Func<string?, IReadOnlyDictionary<string, HotkeyRegistrationResult>> _applySettings;
    /// <summary>Keys typed since the last save, by provider id; a blank one deletes the stored key.</summary>
    private readonly Dictionary<string, string> _typedKeys = [];
    /// <summary>
    /// Cancelled by the Closed handler and passed to the model-list and test calls, so they stop
    /// once the window is gone.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Results of the last registration, by action id, which Row reads for its warning text. The
    /// dictionary is empty until the first save.
    /// </summary>
    private IReadOnlyDictionary<string, HotkeyRegistrationResult> _registration = new Dictionary<string, HotkeyRegistrationResult>();
    private AppSettings _draft;
    private LicenseState _licenseState;
    /// <summary>
    /// Always an action inside _draft.Actions: RefreshList locates its row with First, which throws
    /// otherwise. Add, Remove and Save all keep this true.
    /// </summary>
    private HotkeyAction _selected;
    /// <summary>The action the editor fields show, so rebuilding the list while typing does not reload them.</summary>
    private HotkeyAction? _shown;
    /// <summary>Set while fields are filled from the selected action, so their change events write nothing back.</summary>
    private bool _loading;

    public SettingsWindow(SettingsService settings, HotkeyService hotkeys, RewriteService rewrite, PriceService prices,
        LicenseManager license, ICredentialStore credentials, StartupService startup, string logDirectory,
        Func<string?, IReadOnlyDictionary<string, HotkeyRegistrationResult>> applySettings)
    {
        InitializeComponent();
        _settings = settings;
        _hotkeys = hotkeys;
        _rewrite = rewrite;
        _prices = prices;
        _license = license;
        _credentials = credentials;
        _startup = startup;
        _logDirectory = logDirectory;
        _applySettings = applySettings;
        // Edits go to this clone, and settings.Current is untouched until Save.
        _draft = settings.CloneCurrent();
        _licenseState = license.Evaluate();
        // RefreshList treats Primary as the first entry of Actions and lists the rest after it.
        _selected = _draft.Primary;

        // Each item wraps a descriptor; LoadEditor finds the item to select by descriptor id.
        ProviderBox.ItemsSource = ProviderRegistry.All.Select(d => new ProviderChoice(d, d.DisplayName)).ToList();
        ModeBox.ItemsSource = Modes;
        TemplateBox.ItemsSource = Templates.All;
        // A template is preselected, so Add works without the user picking one.
        TemplateBox.SelectedIndex = 0;
        AppearanceBox.ItemsSource = Appearances;
        AppearanceBox.SelectedValue = _draft.Appearance;
        StartupBox.IsChecked = _startup.IsEnabled();
        MaxCharsBox.Text = _draft.MaxSelectionChars.ToString();
        DiagnosticsBox.IsChecked = _draft.DiagnosticsEnabled;
        EulaLink.NavigateUri = new Uri(Product.EulaUrl);
        // Removed again on Closed, so the price service stops running UpdatePrice on a closed
        // window.
        _prices.Updated += OnPricesUpdated;
        Closed += (_, _) =>
        {
            _closing.Cancel();
            _prices.Updated -= OnPricesUpdated;
            // Resume also runs on close, so a Suspend from the shortcut box does not outlast the
            // window.
            _hotkeys.Resume();
        };
        // Selecting the row raises SelectionChanged. Because _shown is still null, the first
        // LoadEditor runs.
        RefreshList();
        RefreshLicense();
    }

    /// <summary>Brings the License page to the front.</summary>
    public void ShowLicensePage() => Pages.SelectedItem = LicensePage;

    /// <summary>Rebuilds the list: the first hotkey, then the Pro hotkeys or a placeholder, keeping the selection.</summary>
    private void RefreshList()
    {
        var items = new List<object> { new HotkeyListHeader { Text = "Your hotkey" }, Row(_draft.Primary) };
        items.Add(new HotkeyListHeader { Text = "Pro hotkeys", ProBadge = Visibility.Visible });
        items.AddRange(_draft.Actions.Skip(1).Select(Row));
        // Only the primary action exists, so the Pro section gets a placeholder row.
        if (_draft.Actions.Count == 1)
        {
            items.Add(new HotkeyListPlaceholder { Text = "No Pro hotkeys yet. Choose a template below and add one." });
        }
        ActionList.ItemsSource = items;
        // Rows are new objects on each rebuild, so the row is matched by action reference. When
        // the action is unchanged, SelectionChanged skips LoadEditor, which leaves the field being
        // typed in undisturbed.
        ActionList.SelectedItem = items.OfType<HotkeyRowItem>().First(r => r.Action == _selected);

        // Example: 1 gives "1 hotkey is paused… brings it back", and 3 gives "3 hotkeys are
        // paused… brings them back".
        int parked = HotkeyAccess.ParkedCount(_draft, _licenseState);
        ParkedText.Text = $"{parked} hotkey{(parked == 1 ? " is" : "s are")} paused and kept: your license covers fewer. Pro brings {(parked == 1 ? "it" : "them")} back.";
        ParkedText.Visibility = parked == 0 ? Visibility.Collapsed : Visibility.Visible;
        AddButton.IsEnabled = HotkeyAccess.CanAddProHotkey(_draft, _licenseState);
    }

    private HotkeyRowItem Row(HotkeyAction action)
    {
        bool parked = HotkeyAccess.IsParked(_draft, action, _licenseState);
        // The registration error shows only when the action needs attention and is not parked; a
        // generic text replaces a missing error.
        string? error = _registration.TryGetValue(action.Id, out var result) ? result.Error : null;
        // An unknown provider id is shown as it stands.
        string provider = ProviderRegistry.Find(action.ProviderId)?.DisplayName ?? action.ProviderId;
        // Detail reads as shortcut · provider · model, and the model part is dropped when the
        // model is empty. The primary row has no check box or Pro tag. The warning takes parked
        // first, then needs-attention, else empty.
        return new HotkeyRowItem
        {
            Action = action,
            Name = action.Name,
            Description = action.Description,
            Detail = $"{HotkeyFormatter.Format(action.Hotkey)} · {provider}" + (action.Model.Length > 0 ? $" · {action.Model}" : ""),
            Enabled = action.Enabled,
            CheckVisibility = action == _draft.Primary ? Visibility.Collapsed : Visibility.Visible,
            ProTag = action == _draft.Primary ? Visibility.Collapsed : Visibility.Visible,
            Opacity = parked ? 0.5 : 1.0,
            Warning = parked ? "Paused: your license doesn't cover this hotkey. It is kept for when it does."
                : action.NeedsAttention ? error ?? "This shortcut isn't working. Choose another and save." : "",
        };
    }

    private void ActionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Replacing ItemsSource clears the selection with no added items; that case returns
        // without restoring anything.
        if (ActionList.SelectedItem is not HotkeyRowItem row)
        {
            // Headers and placeholders are not selectable: the selection stays on the action.
            if (e.AddedItems.Count > 0)
            {
                // Reverts a click on a header to the row that was selected before, or to nothing
                // if none was.
                ActionList.SelectedItem = e.RemovedItems.OfType<HotkeyRowItem>().FirstOrDefault();
            }
            return;
        }
        _selected = row.Action;
        RemoveButton.IsEnabled = _selected != _draft.Primary;
        // List rebuilds reselect the same action, so the editor is reloaded only for a different
        // one.
        if (_selected != _shown)
        {
            LoadEditor();
        }
    }

    private void LoadEditor()
    {
        _shown = _selected;
        _loading = true;
        NameBox.Text = _selected.Name;
        EnabledBox.IsChecked = _selected.Enabled;
        // The first hotkey is always live (HotkeyAccess.Live), so it has no switch of its own.
        EnabledBox.Visibility = _selected == _draft.Primary ? Visibility.Collapsed : Visibility.Visible;
        ShortcutBox.Text = HotkeyFormatter.Format(_selected.Hotkey);
        ShortcutError.Text = "";
        // An unknown provider id leaves the box with no selection.
        ProviderBox.SelectedItem = ProviderBox.Items.Cast<ProviderChoice>().FirstOrDefault(c => c.Descriptor.Id == _selected.ProviderId);
        ModeBox.SelectedValue = _selected.ReplacementMode;
        InstructionsBox.Text = _selected.RewriteInstructions;
        StyleBox.Text = _selected.WritingStyle;
        TokensBox.Text = _selected.MaxOutputTokens.ToString();
        TestResult.Text = "";
        _loading = false;
        // LoadProvider sets and clears _loading itself, so it runs after the flag is cleared here.
        LoadProvider();
    }

    /// <summary>The provider's saved connection, filled with its defaults the first time it is chosen.</summary>
    private ProviderSettings Connection(string providerId)
    {
        // Merely viewing a provider adds its default connection to the draft, and Save then stores
        // that connection.
        if (!_draft.Providers.TryGetValue(providerId, out var connection))
        {
            connection = _draft.Providers[providerId] = ProviderRegistry.CreateDefaultSettings(providerId);
        }
        return connection;
    }

    private void LoadProvider()
    {
        _loading = true;
        ProviderDescriptor? descriptor = ProviderRegistry.Find(_selected.ProviderId);
        ProviderHelp.Text = descriptor?.Help ?? "Choose a provider.";
        ProviderLinks.ItemsSource = descriptor?.Links;
        ProviderSettings connection = Connection(_selected.ProviderId);
        BaseUrlPanel.Visibility = descriptor?.BaseUrlEditable == true ? Visibility.Visible : Visibility.Collapsed;
        BaseUrlBox.Text = connection.BaseUrl;
        AllowHttpBox.IsChecked = connection.AllowInsecureHttp;
        KeyPanel.Visibility = descriptor is null || descriptor.ApiKey == ApiKeyRequirement.None ? Visibility.Collapsed : Visibility.Visible;
        // A key typed earlier is preferred over the stored one, so switching providers and back
        // keeps unsaved typing.
        KeyBox.Password = _typedKeys.TryGetValue(_selected.ProviderId, out var typed) ? typed : StoredKey(_selected.ProviderId);
        // Clears the previous provider's model list before the current model is shown.
        ModelBox.ItemsSource = null;
        ModelBox.Text = _selected.Model;
        ModelStatus.Text = "";
        _loading = false;
        LoadTiers();
        UpdatePrice();
    }

    private string StoredKey(string providerId)
    {
        // Any credential-store failure shows an empty key box instead of an error.
        try { return _credentials.GetApiKey(providerId) ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>The key typed in this window for the selected provider, to test or list models before saving.</summary>
    private string? TypedKey() => _typedKeys.TryGetValue(_selected.ProviderId, out var key) && key.Length > 0 ? key : null;

    private void LoadTiers()
    {
        _loading = true;
        // The tiers follow request.Model from EffectiveRequest, not the model box text.
        var request = EffectiveRequest.For(_draft, _selected);
        var tiers = ServiceTiers.Available(_selected.ProviderId, request.Model).Select(t => new TierChoice(t, t switch
        {
            ServiceTier.Flex => "Flex: slower, cheaper",
            ServiceTier.Priority => "Priority: faster, costs more",
            _ => "Standard",
        })).ToList();
        TierBox.ItemsSource = tiers;
        // First throws unless the request's tier is among those listed for the provider and model.
        TierBox.SelectedItem = tiers.First(t => t.Tier == request.ServiceTier);
        _loading = false;
    }

    private void UpdatePrice()
    {
        var request = EffectiveRequest.For(_draft, _selected);
        var lines = new List<string>();
        // Local endpoints are shown as free without a price lookup. The actual-cost line is still
        // added either way.
        if (EndpointPolicy.IsLocal(request.BaseUrl))
        {
            lines.Add(PriceText.Free);
        }
        else if (_prices.Lookup(request.ProviderId, request.Model) is { } price)
        {
            lines.Add(PriceText.Estimate(price));
            lines.Add(PriceText.Source(price));
        }
        if (_prices.LastActualCost(request.ProviderId, request.Model) is { } cost)
        {
            lines.Add(PriceText.Actual(cost, ProviderRegistry.Find(request.ProviderId)?.DisplayName ?? request.ProviderId));
        }
        PriceLine.Text = string.Join("\n", lines);
        PriceLine.ToolTip = PriceText.Basis;
        bool hasPage = PriceText.PricingPages.TryGetValue(request.ProviderId, out var page);
        // With no pricing page the link is cleared as well as hidden.
        PricingLink.NavigateUri = hasPage ? new Uri(page!) : null;
        PricingPage.Visibility = hasPage ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// BeginInvoke runs UpdatePrice on the window's thread, whichever thread raised Updated.
    /// </summary>
    private void OnPricesUpdated(object? sender, EventArgs e) => Dispatcher.BeginInvoke(UpdatePrice);

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _selected.Name = NameBox.Text;
        RefreshList();
    }

    private void EnabledBox_Click(object sender, RoutedEventArgs e)
    {
        // Click fires only on user interaction, not when IsChecked is set in code, so no _loading
        // check is needed.
        _selected.Enabled = EnabledBox.IsChecked == true;
        RefreshList();
    }

    private void RowCheck_Click(object sender, RoutedEventArgs e)
    {
        // The check box's Tag is cast to the row's action, which need not be the selected one.
        var action = (HotkeyAction)((CheckBox)sender).Tag;
        action.Enabled = ((CheckBox)sender).IsChecked == true;
        // Keeps the editor's switch in step when the selected action's row box is clicked.
        if (action == _selected) EnabledBox.IsChecked = action.Enabled;
        RefreshList();
    }

    /// <summary>Takes the next key with its modifiers as the shortcut; modifier keys alone wait for the key.</summary>
    private void ShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled, so the key is never typed into the box as text.
        e.Handled = true;
        // While Alt is held WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (HotkeyFormatter.IsModifierKey(key))
        {
            return;
        }
        // Modifiers are read from the keyboard state when the key arrives. For example,
        // Ctrl+Shift+R gives Control|Shift with R's virtual key.
        ModifierKeys held = Keyboard.Modifiers;
        var modifiers = HotkeyModifiers.None;
        if (held.HasFlag(ModifierKeys.Control)) modifiers |= HotkeyModifiers.Control;
        if (held.HasFlag(ModifierKeys.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (held.HasFlag(ModifierKeys.Shift)) modifiers |= HotkeyModifiers.Shift;
        if (held.HasFlag(ModifierKeys.Windows)) modifiers |= HotkeyModifiers.Windows;
        var hotkey = new HotkeySetting(modifiers, KeyInterop.VirtualKeyFromKey(key));
        ShortcutBox.Text = HotkeyFormatter.Format(hotkey);
        // The action's own id is passed, so its current shortcut is not reported as a clash with
        // itself.
        ShortcutError.Text = _hotkeys.Probe(hotkey, _selected.Id).Error ?? "";
        // A combination that is not a shortcut at all (no Ctrl, Alt or Win) is shown with its error but not kept.
        if (hotkey.IsValid)
        {
            _selected.Hotkey = hotkey;
            RefreshList();
        }
    }

    /// <summary>The app's own shortcuts are let go while one is typed, so typing it does not run its action.</summary>
    private void ShortcutBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _hotkeys.Suspend();

    private void ShortcutBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _hotkeys.Resume();

    private void ProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ProviderBox.SelectedItem is not ProviderChoice choice) return;
        _selected.ProviderId = choice.Descriptor.Id;
        // A new provider takes the model saved in that provider's connection.
        _selected.Model = Connection(choice.Descriptor.Id).Model;
        LoadProvider();
        RefreshList();
    }

    private void BaseUrlBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // The base URL is stored trimmed. It feeds the price shown, since local URLs are free.
        Connection(_selected.ProviderId).BaseUrl = BaseUrlBox.Text.Trim();
        UpdatePrice();
    }

    /// <summary>
    /// Click fires only on user interaction, so this needs no _loading check.
    /// </summary>
    private void AllowHttpBox_Click(object sender, RoutedEventArgs e)
        => Connection(_selected.ProviderId).AllowInsecureHttp = AllowHttpBox.IsChecked == true;

    private void KeyBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Stored per provider and trimmed. An empty value deletes the saved key on Save.
        _typedKeys[_selected.ProviderId] = KeyBox.Password.Trim();
    }

    private void ModelBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        _selected.Model = ModelBox.Text.Trim();
        // The service tiers and the price both depend on the model.
        LoadTiers();
        UpdatePrice();
        RefreshList();
    }

    private async void LoadModels_Click(object sender, RoutedEventArgs e)
    {
        ModelStatus.Text = "Loading models…";
        try
        {
            var models = await _rewrite.ListModelsAsync(EffectiveRequest.For(_draft, _selected), _closing.Token, TypedKey());
            // Setting ItemsSource on an editable box can replace its text, so the typed model is
            // restored under _loading to keep it out of the action.
            string typed = ModelBox.Text;
            _loading = true;
            ModelBox.ItemsSource = models;
            ModelBox.Text = typed;
            _loading = false;
            ModelStatus.Text = models.Count == 0 ? "The provider listed no models." : $"{models.Count} models. Pick one from the list.";
        }
        catch (AiProviderException ex)
        {
            ModelStatus.Text = ex.Message;
        }
    }

    private void TierBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || TierBox.SelectedItem is not TierChoice choice) return;
        _selected.ServiceTier = choice.Tier;
    }

    private void ModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ModeBox.SelectedValue is not ReplacementMode mode) return;
        _selected.ReplacementMode = mode;
    }

    private void InstructionsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading) _selected.RewriteInstructions = InstructionsBox.Text;
    }

    private void StyleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading) _selected.WritingStyle = StyleBox.Text;
    }

    private void TokensBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only positive integers count, and thousands separators follow the current culture: in
        // English "1,500" gives 1500. Any other input keeps the previous value.
        if (!_loading && int.TryParse(TokensBox.Text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out int tokens) && tokens > 0) _selected.MaxOutputTokens = tokens;
    }

    /// <summary>Sends the connectivity check with the typed key; an unlicensed copy's reply carries the trial marker.</summary>
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestResult.Text = "Testing…";
        try
        {
            string reply = await _rewrite.TestConnectionAsync(EffectiveRequest.For(_draft, _selected), _closing.Token, TypedKey());
            // The licence is re-evaluated on each test, so an activation made since the window
            // opened counts.
            _licenseState = _license.Evaluate();
            TestResult.Text = "Connected. The model replied: "
                + (_licenseState.Status == LicenseStatus.Licensed ? reply : TrialMarker.Apply(reply));
        }
        catch (AiProviderException ex)
        {
            TestResult.Text = ex.Message;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // The licence is checked here too, not only through AddButton.IsEnabled.
        if (TemplateBox.SelectedItem is not HotkeyTemplate template || !HotkeyAccess.CanAddProHotkey(_draft, _licenseState)) return;
        // A new action starts with the primary action's provider and model.
        _selected = HotkeyAction.FromTemplate(template, _draft.Primary.ProviderId, _draft.Primary.Model);
        _draft.Actions.Add(_selected);
        RefreshList();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == _draft.Primary) return;
        // The primary action can't be removed, and removing any other one moves the selection to
        // it.
        _draft.Actions.Remove(_selected);
        _selected = _draft.Primary;
        RefreshList();
    }

    /// <summary>
    /// Saves the settings and typed keys, registers the hotkeys again (keeping the edited action's
    /// old shortcut alive if its new one fails), and shows the results on the rows.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The id is kept because the draft is re-cloned below, which turns every action into a new
        // object.
        string selectedId = _selected.Id;
        _draft.Appearance = (AppearanceMode)AppearanceBox.SelectedValue;
        _draft.DiagnosticsEnabled = DiagnosticsBox.IsChecked == true;
        // Non-numeric or non-positive input keeps the previous limit.
        if (int.TryParse(MaxCharsBox.Text, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out int maxChars) && maxChars > 0)
        {
            _draft.MaxSelectionChars = maxChars;
        }
        // A failure here returns before anything is saved, so the draft and typed keys stay as
        // they are.
        if (StartupBox.IsChecked != _startup.IsEnabled() && !_startup.Apply(StartupBox.IsChecked == true))
        {
            SaveStatus.Text = "Start with Windows could not be changed; the log has the details.";
            return;
        }
        // Hotkeys on/off has no control here; the tray may have changed it since the window opened.
        _draft.HotkeysEnabled = _settings.Current.HotkeysEnabled;
        // The draft object itself becomes current, which is why a fresh clone replaces _draft
        // afterwards.
        _settings.Current = _draft;
        _settings.Save();
        // Keys are written after the settings are saved. A failure returns with the settings saved
        // but _typedKeys kept, so the next Save writes them all again.
        foreach (var (providerId, key) in _typedKeys)
        {
            try
            {
                if (key.Length == 0) _credentials.DeleteApiKey(providerId);
                else _credentials.SetApiKey(providerId, key);
            }
            catch (Exception ex)
            {
                SaveStatus.Text = "The API key could not be saved: " + ex.Message;
                return;
            }
        }
        _typedKeys.Clear();
        _licenseState = _license.Evaluate();
        // The results feed each row's warning, matched by action id.
        _registration = _applySettings(selectedId);
        _draft = _settings.CloneCurrent();
        // The action ids survive the clone, so the same action stays selected.
        _selected = _draft.Actions.First(a => a.Id == selectedId);
        RefreshList();
        SaveStatus.Text = _registration.Values.All(r => r.Success) ? "Saved." : "Saved, but a shortcut isn't working: see the list.";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The licence's state, the activation on record, and what can be bought from here.</summary>
    private void RefreshLicense()
    {
        _licenseState = _license.Evaluate();
        LicenseStateText.Text = _licenseState.Describe();
        LicenseInfo? info = _licenseState.License;
        // The activation is read only when a licence is present.
        ActivationRecord? activation = info is null ? null : _license.ReadActivation();
        LicenseDetails.Text = info is null ? "" : $"{info.Edition} edition, license {info.LicenseId}."
            + (activation is null ? "" : $" Activated on {activation.ActivatedAtUtc.ToLocalTime():d MMM yyyy}, with the End User Licence Agreement of {activation.EulaDate} accepted on {activation.EulaAcceptedAtUtc.ToLocalTime():d MMM yyyy}.");
        DisableKeyButton.Visibility = info is null ? Visibility.Collapsed : Visibility.Visible;

        // Cleared first, so repeated refreshes do not pile up lines.
        BuyPanel.Children.Clear();
        // No licence offers both editions, Standard offers the upgrade, and Pro shows only the
        // referral and support lines.
        if (info is null)
        {
            BuyPanel.Children.Add(LinkLine($"Standard, {Product.Price}: {Product.StandardSummary}. ", "Buy Standard", Product.PurchaseUrl));
            BuyPanel.Children.Add(LinkLine($"Pro, {Product.ProPrice}: {Product.ProSummary}. ", "Buy Pro", Product.PurchaseUrl));
        }
        else if (info.Edition == LicenseEdition.Standard)
        {
            BuyPanel.Children.Add(LinkLine($"Pro: {Product.ProSummary}. Upgrade for {Product.ProUpgradePrice}. ", "Upgrade to Pro", Product.UpgradeUrlFor(info.LicenseId)));
        }
        BuyPanel.Children.Add(LinkLine("Know someone who would like it? ", "Refer a friend", Product.ReferUrl));
        BuyPanel.Children.Add(LinkLine("Questions: ", Product.SupportEmail, "mailto:" + Product.SupportEmail));
    }

    private TextBlock LinkLine(string text, string linkText, string url)
    {
        // Every link is routed to Link_RequestNavigate, because a Hyperlink outside a navigation
        // host does not open on its own.
        var link = new Hyperlink(new Run(linkText)) { NavigateUri = new Uri(url) };
        link.RequestNavigate += Link_RequestNavigate;
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        line.Inlines.Add(text);
        line.Inlines.Add(link);
        return line;
    }

    /// <summary>Activates the typed key; the agreement's tick is what records the acceptance time.</summary>
    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // An unticked agreement passes null instead of a time.
        string? error = _license.Activate(LicenseKeyBox.Text, EulaBox.IsChecked == true ? DateTime.UtcNow : null);
        ActivateResult.Text = error ?? "Activated. Thank you for buying AI Hotkey.";
        if (error is null)
        {
            LicenseKeyBox.Clear();
            LicenseChanged();
        }
    }

    private void DisableKey_Click(object sender, RoutedEventArgs e)
    {
        // The key is disabled only on Yes.
        if (System.Windows.MessageBox.Show(this, LicenseManager.DisableKeyPrompt, "AI Hotkey", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        _license.Deactivate();
        ActivateResult.Text = "The key is disabled on this computer.";
        LicenseChanged();
    }

    /// <summary>A new licence state changes which hotkeys are live, the tray's text and the list's parked rows.</summary>
    private void LicenseChanged()
    {
        // Null, as no edited action's shortcut needs keeping. The results are not stored, so
        // _registration keeps those of the last save.
        _applySettings(null);
        RefreshLicense();
        RefreshList();
    }

    /// <summary>
    /// Shell execute opens the log folder with the shell's default handler.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(_logDirectory) { UseShellExecute = true });

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // AbsoluteUri keeps mailto links intact, so they open the mail client. Handled stops WPF
        // from navigating as well.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
