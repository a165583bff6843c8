/*
 * Checks the single registered character plugin: its skin resources, blink timings, copy keys,
 * conversation starters, guidance steps and quick actions. It then performs every hover and card
 * action against a PetPluginActionContext whose callbacks record a tag, which shows which host
 * callback each action reaches and in what order.
 */
using ZenDesktop.Core.Characters;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Tests;

public class CharacterPluginTests
{
    [Fact]
    public void EasternSageReadsAndPerformsThroughTheRegistry()
    {
        var plugin = PetCharacterPluginRegistry.Get(PetCharacter.EasternSage);

        // The registry holds exactly one plugin, and it is the same instance Get returned.
        Assert.Same(plugin, Assert.Single(PetCharacterPluginRegistry.All));
        Assert.Equal("zhang-sanfeng-idle.png", plugin.Skin.IdleResourceName);
        Assert.Equal("zhang-sanfeng-eyes-closed.png", plugin.Skin.ClosedEyeProfile.ResourceName);
        // The comment's timings: close 105 ms, closed 52 ms, open 72 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(105), plugin.BlinkProfile.CloseAnimationDuration);
        Assert.Equal(TimeSpan.FromMilliseconds(52), plugin.BlinkProfile.ClosedDuration);
        Assert.Equal(TimeSpan.FromMilliseconds(72), plugin.BlinkProfile.OpenAnimationDuration);
        Assert.Equal(L10nKey.ZhangSanfengInitialGreeting, plugin.Copy.InitialGreetingKey);
        Assert.Equal(L10nKey.CultivationThemeRequestCommandFormat, plugin.MeditationCopy.ThemedRequestCommandFormatKey);
        Assert.Equal(10, plugin.ConversationStarters.Count);
        Assert.Equal(4, plugin.ConversationGuidance.Steps.Count);
        // The first two quick actions open the fortune screens directly. Every later one carries a
        // prompt key instead.
        Assert.Equal(
            [PetConversationQuickActionBehaviorKind.OpenDailyFortune, PetConversationQuickActionBehaviorKind.OpenFortuneTelling],
            plugin.ConversationQuickActions.Take(2).Select(action => action.BehaviorKind));
        Assert.All(plugin.ConversationQuickActions.Skip(2), action => Assert.NotNull(action.PromptKey));

        // Every offered action reaches exactly one of the host's callbacks.
        var calls = new List<string>();
        // Each callback appends its own tag, so the list records both the target and the order of
        // the calls.
        var context = new PetPluginActionContext
        {
            OpenConversation = () => calls.Add("conversation"),
            OpenMeditation = () => calls.Add("meditation"),
            OpenMusicPlayer = () => calls.Add("music"),
            OpenDailyAlmanacReminder = () => calls.Add("reminder"),
            OpenDailyFortune = () => calls.Add("dailyFortune"),
            OpenFortuneTelling = () => calls.Add("fortuneTelling"),
            PresentInteractionCard = () => calls.Add("card"),
            RequestAppUpdate = () => calls.Add("update"),
        };
        // Hover actions run first, then card actions, in the order the plugin lists them.
        foreach (var action in plugin.HoverActions.Concat(plugin.CardActions))
            plugin.Perform(action, context);

        // Two actions open the conversation. The daily fortune and fortune-telling callbacks are
        // not reached by any hover or card action.
        Assert.Equal(["conversation", "update", "card", "conversation", "meditation", "music", "reminder"], calls);
        // The second hover action is the one that produced "update", and it is marked as available
        // only when an app update exists.
        Assert.Equal(PetPluginActionAvailability.AppUpdateAvailable, plugin.HoverActions[1].Availability);
    }
}
