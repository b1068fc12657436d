/*
 * Checks how EffectiveRequest.For folds an action and its provider settings into one request. It
 * also checks that PromptUpgrade replaces shipped prompt text only where the user never edited it,
 * and reports whether it changed anything.
 */
using AiHotkey.Core.Prompting;
using AiHotkey.Core.Providers;
using AiHotkey.Core.Rewriting;
using AiHotkey.Core.Settings;

namespace AiHotkey.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void EffectiveRequestMergesTheActionWithItsProvider()
    {
        var settings = new AppSettings();
        var action = settings.Primary;
        action.ServiceTier = ServiceTier.Flex;
        settings.Providers["openai"] = new ProviderSettings { BaseUrl = "https://proxy.example/v1", Model = "gpt-5.4-mini", AllowInsecureHttp = true, TimeoutSeconds = 45 };

        var request = EffectiveRequest.For(settings, action);

        // Primary takes its model from the openai provider settings. That model offers Flex, so
        // the tier holds and the Flex timeout replaces the provider's 45 seconds.
        Assert.Equal(("gpt-5.4-mini", "https://proxy.example/v1", true), (request.Model, request.BaseUrl, request.AllowInsecureHttp));
        Assert.Equal((ServiceTier.Flex, ServiceTiers.FlexTimeoutSeconds), (request.ServiceTier, request.TimeoutSeconds));
        Assert.False(request.TaskNeutralWording);

        // A model without Flex silently goes out on Standard, with the provider's own timeout.
        action.Model = "gpt-4o";
        // The action's own model wins over the provider's.
        Assert.Equal((ServiceTier.Standard, 45), (EffectiveRequest.For(settings, action).ServiceTier, EffectiveRequest.For(settings, action).TimeoutSeconds));

        var summarize = HotkeyAction.FromTemplate(Templates.Summarize, "ollama", "");
        summarize.RewriteInstructions = " ";
        summarize.WritingStyle = "";
        // With no model, ollama falls back to its default model, local address and a 300-second
        // timeout. Blank instructions and an empty style fall back to the shipped defaults, and
        // Summarize asks for task-neutral wording.
        var local = EffectiveRequest.For(settings, summarize);
        Assert.Equal(("granite4:3b", "http://localhost:11434", 300), (local.Model, local.BaseUrl, local.TimeoutSeconds));
        Assert.Equal((DefaultPrompts.RewriteInstructions, DefaultPrompts.WritingStyle), (local.Instructions, local.WritingStyle));
        Assert.True(local.TaskNeutralWording);
    }

    [Fact]
    public void LoadUpgradesOnlyNeverEditedShippedPrompts()
    {
        var settings = new AppSettings();
        // Old shipped text with LF endings still counts as unedited.
        settings.Primary.RewriteInstructions = DefaultPrompts.PreviousRewriteInstructions[0].ReplaceLineEndings("\n");
        var oldActions = HotkeyAction.FromTemplate(Templates.Actions, "openai", "m");
        oldActions.RewriteInstructions = Templates.ActionsInstructionsRc2;
        oldActions.WritingStyle = Templates.ActionsStyleRc2;
        oldActions.ReplacementMode = ReplacementMode.ShowResult;
        var edited = oldActions.Clone();
        edited.RewriteInstructions += " Also list owners.";
        settings.Actions.AddRange([oldActions, edited]);

        // The unedited old texts become current and ShowResult becomes Automatic. The edited copy
        // keeps its text and mode, and a second Apply finds nothing and returns false.
        Assert.True(PromptUpgrade.Apply(settings));

        Assert.Equal(DefaultPrompts.RewriteInstructions, settings.Primary.RewriteInstructions);
        Assert.Equal((Templates.ActionsInstructions, Templates.ActionsStyle, ReplacementMode.Automatic),
            (oldActions.RewriteInstructions, oldActions.WritingStyle, oldActions.ReplacementMode));
        Assert.Equal(ReplacementMode.ShowResult, edited.ReplacementMode);
        Assert.EndsWith("Also list owners.", edited.RewriteInstructions);
        Assert.False(PromptUpgrade.Apply(settings));
    }
}
