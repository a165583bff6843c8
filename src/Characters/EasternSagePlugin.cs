/*
 * Defines one pet character as a plugin. It holds fixed appearance data (skin images, eye masks,
 * dock colors and blink timing), localization keys for its copy, and lists of hover, card and
 * conversation actions, each built once per instance by a get-only property initializer. Hover and
 * card actions carry ids from the nested ActionId constants, and Perform routes an action to a
 * context method by matching that id, so the lists and the switch stay linked through the same
 * constants. Conversation starters, quick actions and guidance steps use their own string ids,
 * which Perform has no case for. The trailing properties return fixed values on every read.
 */
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

public sealed class EasternSagePlugin : IPetCharacterPlugin
{
    public PetCharacter Character => PetCharacter.EasternSage;
    /// <summary>
    /// The sleep mask (60 by 27) is 4 units wider and 5 taller than the blink mask (56 by 22), and
    /// both use the offset 0, -77. SourceOffsetX and SourceOffsetY stay at their default of 0.
    /// </summary>
    public PetSkin Skin { get; } = new(
        IdleResourceName: "zhang-sanfeng-idle.png",
        ClosedEyeProfile: new PetClosedEyeProfile(
            "zhang-sanfeng-eyes-closed.png",
            MaskOffsetX: 0,
            MaskOffsetY: -77,
            BlinkMaskWidth: 56,
            BlinkMaskHeight: 22,
            SleepMaskWidth: 60,
            SleepMaskHeight: 27,
            MaskFeatherRadius: 0.95));
    /// <summary>
    /// Every channel value lies between 0 and 1, and the three wood tones step down in each channel
    /// from light to dark; red, for example, goes 0.58, 0.40, 0.24.
    /// </summary>
    public PetEdgeDockAppearance EdgeDockAppearance { get; } = new(
        Opening: new PetColorComponents(Red: 0.055, Green: 0.065, Blue: 0.075, Opacity: 0.90),
        WoodLight: new PetColorComponents(Red: 0.58, Green: 0.39, Blue: 0.25, Opacity: 0.96),
        WoodMid: new PetColorComponents(Red: 0.40, Green: 0.25, Blue: 0.16, Opacity: 0.98),
        WoodDark: new PetColorComponents(Red: 0.24, Green: 0.14, Blue: 0.09, Opacity: 0.90));
    /// <summary>
    /// One blink spans 105 + 52 + 72 = 229 ms of closing, holding and opening. The first blink
    /// comes after 1250 ms, and later intervals are bounded by 4400 and 7100 ms. A 0.12 chance and
    /// a 140 ms gap set up an occasional second blink.
    /// </summary>
    public PetBlinkProfile BlinkProfile { get; } = new(
        FirstDelay: TimeSpan.FromMilliseconds(1250),
        IntervalMin: TimeSpan.FromMilliseconds(4400),
        IntervalMax: TimeSpan.FromMilliseconds(7100),
        CloseAnimationDuration: TimeSpan.FromMilliseconds(105),
        ClosedDuration: TimeSpan.FromMilliseconds(52),
        OpenAnimationDuration: TimeSpan.FromMilliseconds(72),
        SecondBlinkChance: 0.12,
        SecondBlinkGap: TimeSpan.FromMilliseconds(140));
    public PetCharacterCopyProfile Copy { get; } = new(
        GlyphKey: L10nKey.ZhangSanfengGlyph,
        CardTitleKey: L10nKey.ZhangSanfengCardTitle,
        CardPromptKey: L10nKey.ZhangSanfengCardPrompt,
        ConversationTitleKey: L10nKey.ZhangSanfengConversationTitle,
        ConversationPromptKey: L10nKey.ZhangSanfengConversationPrompt,
        InitialGreetingKey: L10nKey.ZhangSanfengInitialGreeting,
        ThinkingKey: L10nKey.ZhangSanfengThinking);
    /// <summary>
    /// The window title key is passed by position as the second argument. This compiles only
    /// because the named ShowsCharacterIdentity before it sits in its own position, so moving or
    /// renaming that first argument breaks the call.
    /// </summary>
    public PetMeditationCopyProfile MeditationCopy { get; } = new(
        ShowsCharacterIdentity: false,
        L10nKey.ZhangCultivationWindowTitle,
        SubtitleKey: L10nKey.ZhangCultivationSubtitle,
        TopicLabelKey: L10nKey.CultivationTopicLabel,
        NoTopicKey: L10nKey.ZhangCultivationNoTopic,
        StartKey: L10nKey.CultivationStart,
        PreparingKey: L10nKey.MeditationPreparing,
        PauseKey: L10nKey.MeditationPause,
        ResumeKey: L10nKey.MeditationResume,
        ReplayKey: L10nKey.MeditationReplay,
        TryAgainKey: L10nKey.MeditationTryAgain,
        NextKey: L10nKey.CultivationNext,
        IdleHintKey: L10nKey.CultivationIdleHint,
        BufferingHintKey: L10nKey.MeditationBufferingHint,
        BufferProgressFormatKey: L10nKey.MeditationBufferProgressFormat,
        PlayingHintKey: L10nKey.ZhangCultivationPlayingHint,
        PausedHintKey: L10nKey.MeditationPausedHint,
        CompletedHintKey: L10nKey.CultivationCompletedHint,
        CharacterUnavailableKey: L10nKey.ZhangCultivationCharacterUnavailable,
        ConnectionErrorKey: L10nKey.CultivationConnectionError,
        AudioTooShortKey: L10nKey.CultivationAudioTooShort,
        PlaybackFailedKey: L10nKey.CultivationPlaybackFailed,
        RequestCommandKey: L10nKey.CultivationRequestCommand,
        ThemedRequestCommandFormatKey: L10nKey.CultivationThemeRequestCommandFormat);

    /// <summary>
    /// Perform acts on an entry only if its Id is one of the ActionId constants. Of these three
    /// entries, only Update carries an Availability, set to AppUpdateAvailable.
    /// </summary>
    public IReadOnlyList<PetPluginAction> HoverActions { get; } =
    [
        new(
            ActionId.HoverTalk,
            L10nKey.ZhangSanfengHoverTalk,
            SystemSymbolName: "bubble.left.and.bubble.right.fill"),
        new(
            ActionId.Update,
            L10nKey.AppUpdateAvailable,
            SystemSymbolName: "arrow.down.circle.fill",
            Availability: PetPluginActionAvailability.AppUpdateAvailable),
        new(
            ActionId.More,
            L10nKey.More,
            SystemSymbolName: "ellipsis")
    ];

    /// <summary>
    /// All four ids have cases in Perform. Talk shares the conversation branch with HoverTalk, and
    /// Meditate, HealingMusic and Reminder each call a different context method.
    /// </summary>
    public IReadOnlyList<PetPluginAction> CardActions { get; } =
    [
        new(
            ActionId.Talk,
            L10nKey.ZhangSanfengTalk,
            SystemSymbolName: "bubble.left.fill"),
        new(
            ActionId.Meditate,
            L10nKey.ZhangSanfengCultivate,
            SystemSymbolName: "leaf.fill"),
        new(
            ActionId.HealingMusic,
            L10nKey.HealingMusic,
            SystemSymbolName: "music.note"),
        new(
            ActionId.Reminder,
            L10nKey.ZhangSanfengReminder,
            SystemSymbolName: "bell.fill")
    ];

    /// <summary>
    /// These ids are string literals outside ActionId, so Perform's switch has no case for them.
    /// Each entry pairs an id with the localization key of its starter text.
    /// </summary>
    public IReadOnlyList<PetConversationStarter> ConversationStarters { get; } =
    [
        new(
            "zhangSanfeng.burnoutRestore",
            L10nKey.ZhangStarterBurnoutRestore),
        new(
            "zhangSanfeng.choiceClarity",
            L10nKey.ZhangStarterChoiceClarity),
        new(
            "zhangSanfeng.relationshipHarmony",
            L10nKey.ZhangStarterRelationshipHarmony),
        new(
            "zhangSanfeng.workRestRhythm",
            L10nKey.ZhangStarterWorkRestRhythm),
        new(
            "zhangSanfeng.careerFlow",
            L10nKey.ZhangStarterCareerFlow),
        new(
            "zhangSanfeng.familyDecision",
            L10nKey.ZhangStarterFamilyDecision),
        new(
            "zhangSanfeng.motherhoodBalance",
            L10nKey.ZhangStarterMotherhoodBalance),
        new(
            "zhangSanfeng.financialCalm",
            L10nKey.ZhangStarterFinancialCalm),
        new(
            "zhangSanfeng.colleagueHarmony",
            L10nKey.ZhangStarterColleagueHarmony),
        new(
            "zhangSanfeng.lifeBalance",
            L10nKey.ZhangStarterLifeBalance)
    ];

    /// <summary>
    /// The first two entries are built directly with a BehaviorKind. The other three come from the
    /// Send factory, which takes a label key, then a prompt key, plus a system image name.
    /// </summary>
    public IReadOnlyList<PetConversationQuickAction> ConversationQuickActions { get; } =
    [
        new(
            "zhangSanfeng.quickAction.dailyFortune",
            L10nKey.DailyFortune,
            SystemSymbolName: "sun.max.fill",
            BehaviorKind: PetConversationQuickActionBehaviorKind.OpenDailyFortune),
        new(
            "zhangSanfeng.quickAction.fortuneTelling",
            L10nKey.FortuneTelling,
            SystemSymbolName: "sparkles",
            BehaviorKind: PetConversationQuickActionBehaviorKind.OpenFortuneTelling),
        PetConversationQuickAction.Send(
            "zhangSanfeng.quickAction.dailyAlmanac",
            L10nKey.DailyAlmanac,
            L10nKey.DailyAlmanacPrompt,
            systemImage: "calendar"),
        PetConversationQuickAction.Send(
            "zhangSanfeng.quickAction.taoism",
            L10nKey.ZhangConversationSkillTaoism,
            L10nKey.ZhangConversationSkillTaoismPrompt,
            systemImage: "circle.lefthalf.filled"),
        PetConversationQuickAction.Send(
            "zhangSanfeng.quickAction.daoDeJing",
            L10nKey.ZhangConversationSkillDaoDeJing,
            L10nKey.ZhangConversationSkillDaoDeJingPrompt,
            systemImage: "book.closed.fill")
    ];

    /// <summary>
    /// The six keys are passed by position, so their order must match the constructor's parameters.
    /// The step array follows with four steps, each holding an id, a title key and a detail key.
    /// </summary>
    public PetConversationGuidance ConversationGuidance { get; } = new(
        L10nKey.ZhangConversationGuidanceTitle,
        L10nKey.ZhangConversationGuidanceIntro,
        L10nKey.ZhangConversationPrincipleTitle,
        L10nKey.ZhangConversationPrincipleBody,
        L10nKey.ZhangConversationProcessTitle,
        L10nKey.ZhangConversationProcessSubtitle,
        new PetConversationGuidanceStep[]
        {
            new(
                "zhangSanfeng.guidance.nameMoment",
                L10nKey.ZhangConversationStepNameMoment,
                L10nKey.ZhangConversationStepNameMomentDetail),
            new(
                "zhangSanfeng.guidance.loosenUrgency",
                L10nKey.ZhangConversationStepLoosenUrgency,
                L10nKey.ZhangConversationStepLoosenUrgencyDetail),
            new(
                "zhangSanfeng.guidance.seeAgain",
                L10nKey.ZhangConversationStepSeeAgain,
                L10nKey.ZhangConversationStepSeeAgainDetail),
            new(
                "zhangSanfeng.guidance.formNextStep",
                L10nKey.ZhangConversationStepFormNextStep,
                L10nKey.ZhangConversationStepFormNextStepDetail)
        });

    /// <summary>
    /// Both the action lists and Perform's case labels use these constants, so changing a value
    /// here changes both sides together. Giving two constants the same value would make the switch
    /// fail to compile.
    /// </summary>
    private static class ActionId
    {
        internal const string HoverTalk = "zhangSanfeng.hoverTalk";
        internal const string More = "zhangSanfeng.more";
        internal const string Update = "zhangSanfeng.update";
        internal const string Talk = "zhangSanfeng.talk";
        internal const string Meditate = "zhangSanfeng.meditate";
        internal const string HealingMusic = "zhangSanfeng.healingMusic";
        internal const string Reminder = "zhangSanfeng.reminder";
    }

    public void Perform(PetPluginAction action, PetPluginActionContext context)
    {
        // An id with no matching case, such as a starter or quick-action id, leaves the switch
        // without calling anything on the context.
        switch (action.Id)
        {
            case ActionId.HoverTalk:
            case ActionId.Talk:
                context.OpenConversation();
                break;
            case ActionId.More:
                context.PresentInteractionCard();
                break;
            case ActionId.Meditate:
                context.OpenMeditation();
                break;
            case ActionId.HealingMusic:
                context.OpenMusicPlayer();
                break;
            case ActionId.Reminder:
                context.OpenDailyAlmanacReminder();
                break;
            case ActionId.Update:
                context.RequestAppUpdate();
                break;
        }
    }

    /// <summary>
    /// These expression-bodied getters return the same constants on every read, with no state
    /// behind them.
    /// </summary>
    public string ConversationSerialNumber => "ZQZAI108";
    public int VoiceChatRequestType => 7;
    public string VoiceChatRoleName => "taoist_priest";
    /// <summary>
    /// The reminder prompt reuses DailyAlmanacPrompt, the same key the dailyAlmanac quick action
    /// passes to Send.
    /// </summary>
    public L10nKey DailyAlmanacReminderPromptKey => L10nKey.DailyAlmanacPrompt;
    /// <summary>
    /// Delivered in place of a reminder whose content could not be fetched.
    /// </summary>
    public L10nKey DailyAlmanacReminderUnavailableKey => L10nKey.ChatConnectionError;
}
