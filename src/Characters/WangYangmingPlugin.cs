/*
 * Describes one desktop pet character to the host app as plain data, plus one method that turns a
 * chosen action into a host call. Properties declared with { get; } = are built once per plugin
 * instance, while the => members return their value on each read. Only the string ids connect the
 * two halves: the host passes back a PetPluginAction from HoverActions or CardActions, and Perform
 * matches its Id against the ActionId constants and calls the matching method on the supplied
 * context.
 */
using System;
using System.Collections.Generic;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.Core.Characters;

public sealed class WangYangmingPlugin : IPetCharacterPlugin
{
    /// <summary>
    /// Character and NameKey are expression-bodied, so they return fixed enum values with no stored
    /// state.
    /// </summary>
    public PetCharacter Character => PetCharacter.WangYangming;
    public L10nKey NameKey => L10nKey.WangYangming;

    public string ConversationSerialNumber => "YOUR_CONVERSATION_SERIAL_NUMBER";

    public int VoiceChatRequestType => 6;

    public string VoiceChatRoleName => "wang_yang_ming";

    /// <summary>
    /// The same key is sent as the prompt of the daily almanac quick action below, so editing this
    /// key changes both paths.
    /// </summary>
    public L10nKey DailyAlmanacReminderPromptKey => L10nKey.DailyAlmanacPrompt;
    /// <summary>
    /// The idle image and the closed-eye image are paired here; the named source* arguments give
    /// the eye region's upper-left corner and size, and the second positional value is passed
    /// through unchanged.
    /// </summary>
    public PetSkin Skin { get; } = new(
        "wang-yangming-idle.png",
        new PetClosedEyeProfile(
            "wang-yangming-eyes-closed.png",
            -1.5,
            sourceUpperLeftX: -65,
            sourceUpperLeftY: 58,
            sourceWidth: 23,
            sourceHeight: 62));
    /// <summary>
    /// Four colour component sets are passed by position, so their order must match the
    /// PetEdgeDockAppearance constructor.
    /// </summary>
    public PetEdgeDockAppearance EdgeDockAppearance { get; } = new(
        new PetColorComponents(0.065, 0.055, 0.055, 0.9),
        new PetColorComponents(0.50, 0.35, 0.27, 0.96),
        new PetColorComponents(0.34, 0.23, 0.19, 0.98),
        new PetColorComponents(0.20, 0.13, 0.12, 0.9));

    /// <summary>
    /// All eight blink values are positional, so reordering them changes which timing each value
    /// drives.
    /// </summary>
    public PetBlinkProfile BlinkProfile { get; } = new(
        TimeSpan.FromMilliseconds(1050),
        TimeSpan.FromMilliseconds(3800),
        TimeSpan.FromMilliseconds(6500),
        TimeSpan.FromMilliseconds(78),
        TimeSpan.FromMilliseconds(45),
        TimeSpan.FromMilliseconds(65),
        0.22,
        TimeSpan.FromMilliseconds(115));

    /// <summary>
    /// The card title and card prompt keys each fill two slots, so both pairs of slots show the
    /// same text for this character.
    /// </summary>
    public PetCharacterCopyProfile Copy { get; } = new(
        L10nKey.WangYangmingGlyph,
        L10nKey.WangYangmingCardTitle,
        L10nKey.WangYangmingCardPrompt,
        L10nKey.WangYangmingCardTitle,
        L10nKey.WangYangmingCardPrompt,
        L10nKey.WangYangmingInitialGreeting,
        L10nKey.WangYangmingThinking);

    /// <summary>
    /// Topic selection is switched on, and the copy mixes keys specific to this character (Wang*)
    /// with keys shared by other cultivation and meditation screens, so editing a shared key
    /// affects more than this character.
    /// </summary>
    public PetMeditationCopyProfile MeditationCopy { get; } = new(
        SupportsTopicSelection: true,
        WindowTitle: L10nKey.WangCultivationWindowTitle,
        Subtitle: L10nKey.WangCultivationSubtitle,
        TopicLabel: L10nKey.CultivationTopicLabel,
        DefaultTopic: L10nKey.WangCultivationNoTopic,
        StartAction: L10nKey.CultivationStart,
        PreparingAction: L10nKey.MeditationPreparing,
        PauseAction: L10nKey.MeditationPause,
        ResumeAction: L10nKey.MeditationResume,
        ReplayAction: L10nKey.MeditationReplay,
        RetryAction: L10nKey.MeditationTryAgain,
        NextAction: L10nKey.CultivationNext,
        IdleHint: L10nKey.CultivationIdleHint,
        BufferingHint: L10nKey.MeditationBufferingHint,
        BufferingProgressFormat: L10nKey.MeditationBufferProgressFormat,
        PlayingHint: L10nKey.WangCultivationPlayingHint,
        PausedHint: L10nKey.MeditationPausedHint,
        CompletedHint: L10nKey.CultivationCompletedHint,
        CharacterUnavailable: L10nKey.WangCultivationCharacterUnavailable,
        MissingIdentifier: L10nKey.CultivationConnectionError,
        ExpiredAudioMessage: L10nKey.CultivationAudioTooShort,
        SourcePlaybackFailed: L10nKey.CultivationPlaybackFailed,
        ComeOutOfCultivationCommand: L10nKey.CultivationRequestCommand,
        ThemeRequestCommandFormat: L10nKey.CultivationThemeRequestCommandFormat);

    /// <summary>
    /// Each id here must equal a constant in ActionId, or Perform silently ignores the action; the
    /// update entry carries an extra availability condition tied to app updates.
    /// </summary>
    public IReadOnlyList<PetPluginAction> HoverActions { get; } =
    [
        new PetPluginAction("wangYangming.hoverTalk", L10nKey.WangYangmingHoverTalk, "bubble.left.and.bubble.right.fill"),
        new PetPluginAction("wangYangming.update", L10nKey.AppUpdateAvailable, "arrow.down.circle.fill", Availability: PetPluginActionAvailability.AppUpdateAvailable),
        new PetPluginAction("wangYangming.more", L10nKey.More, "ellipsis")
    ];

    /// <summary>
    /// All four card ids are handled in Perform; talk shares its handler with the hover talk entry.
    /// </summary>
    public IReadOnlyList<PetPluginAction> CardActions { get; } =
    [
        new PetPluginAction("wangYangming.talk", L10nKey.WangYangmingTalk, "bubble.left.fill"),
        new PetPluginAction("wangYangming.meditate", L10nKey.WangYangmingCultivate, "leaf.fill"),
        new PetPluginAction("wangYangming.healingMusic", L10nKey.HealingMusic, "music.note"),
        new PetPluginAction("wangYangming.reminder", L10nKey.WangYangmingReminder, "bell.fill")
    ];

    /// <summary>
    /// Starters carry only an id and a text key; Perform handles none of these ids.
    /// </summary>
    public IReadOnlyList<PetConversationStarter> ConversationStarters { get; } =
    [
        new PetConversationStarter("wangYangming.careerDirection", L10nKey.WangStarterCareerDirection),
        new PetConversationStarter("wangYangming.burnoutBoundaries", L10nKey.WangStarterBurnoutBoundaries),
        new PetConversationStarter("wangYangming.relationshipPlan", L10nKey.WangStarterRelationshipPlan),
        new PetConversationStarter("wangYangming.jobSearch", L10nKey.WangStarterJobSearch),
        new PetConversationStarter("wangYangming.inflationPlan", L10nKey.WangStarterInflationPlan),
        new PetConversationStarter("wangYangming.debtPlan", L10nKey.WangStarterDebtPlan),
        new PetConversationStarter("wangYangming.returnToWork", L10nKey.WangStarterReturnToWork),
        new PetConversationStarter("wangYangming.familyDecision", L10nKey.WangStarterFamilyDecision),
        new PetConversationStarter("wangYangming.motherhoodCareer", L10nKey.WangStarterMotherhoodCareer),
        new PetConversationStarter("wangYangming.studentLoanPlan", L10nKey.WangStarterStudentLoanPlan)
    ];

    /// <summary>
    /// Only the first entry is built directly with a behaviour kind and a null final argument; the
    /// other four go through the Send factory with a label key, a prompt key and an icon name.
    /// </summary>
    public IReadOnlyList<PetConversationQuickAction> ConversationQuickActions { get; } =
    [
        new PetConversationQuickAction(
            "wangYangming.quickAction.dailyFortune",
            L10nKey.DailyFortune,
            "sun.max.fill",
            PetConversationQuickActionBehaviorKind.OpenDailyFortune,
            null),
        PetConversationQuickAction.Send(
            "wangYangming.quickAction.dailyAlmanac",
            L10nKey.DailyAlmanac,
            L10nKey.DailyAlmanacPrompt,
            "calendar"),
        PetConversationQuickAction.Send(
            "wangYangming.quickAction.wisdom",
            L10nKey.WangConversationQuickWisdom,
            L10nKey.WangConversationQuickWisdomPrompt,
            "lightbulb.fill"),
        PetConversationQuickAction.Send(
            "wangYangming.quickAction.chuanxilu",
            L10nKey.WangConversationQuickChuanxilu,
            L10nKey.WangConversationQuickChuanxiluPrompt,
            "book.closed.fill"),
        PetConversationQuickAction.Send(
            "wangYangming.quickAction.daxue",
            L10nKey.WangConversationQuickDaxue,
            L10nKey.WangConversationQuickDaxuePrompt,
            "text.book.closed.fill")
    ];

    /// <summary>
    /// Typed as nullable but always set here; the four steps are kept in list order, from naming
    /// the situation to acting and reflecting.
    /// </summary>
    public PetConversationGuidance? ConversationGuidance { get; } = new(
        TitleKey: L10nKey.WangConversationGuidanceTitle,
        IntroKey: L10nKey.WangConversationGuidanceIntro,
        PrincipleTitleKey: L10nKey.WangConversationPrincipleTitle,
        PrincipleBodyKey: L10nKey.WangConversationPrincipleBody,
        ProcessTitleKey: L10nKey.WangConversationProcessTitle,
        ProcessSubtitleKey: L10nKey.WangConversationProcessSubtitle,
        Steps:
        [
            new PetConversationGuidanceStep(
                "wangYangming.guidance.nameSituation",
                L10nKey.WangConversationStepNameSituation,
                L10nKey.WangConversationStepNameSituationDetail),
            new PetConversationGuidanceStep(
                "wangYangming.guidance.noticeIntention",
                L10nKey.WangConversationStepNoticeIntention,
                L10nKey.WangConversationStepNoticeIntentionDetail),
            new PetConversationGuidanceStep(
                "wangYangming.guidance.clarifyKnowledge",
                L10nKey.WangConversationStepClarifyKnowledge,
                L10nKey.WangConversationStepClarifyKnowledgeDetail),
            new PetConversationGuidanceStep(
                "wangYangming.guidance.actAndReflect",
                L10nKey.WangConversationStepActAndReflect,
                L10nKey.WangConversationStepActAndReflectDetail)
        ]);

    /// <summary>
    /// Dispatches on the id string alone, so the action's label, icon and availability do not
    /// affect the result; an id with no matching case falls through the switch and nothing happens,
    /// without an error.
    /// </summary>
    public void Perform(PetPluginAction action, PetPluginActionContext context)
    {
        switch (action.Id)
        {
            // Both talk ids share one branch, so the hover button and the card button open the
            // same conversation.
            case ActionId.HoverTalk:
            case ActionId.Talk:
                context.OpenConversation();
                break;
            // "wangYangming.more" from the hover list reaches this case and asks the context to
            // show the interaction card.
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
            // Reached only when the host passes the update action, which is the hover entry with
            // the AppUpdateAvailable condition.
            case ActionId.Update:
                context.RequestAppUpdate();
                break;
        }
    }

    /// <summary>
    /// Constants must stay textually identical to the ids in HoverActions and CardActions; case
    /// labels need compile-time constants, which is why they are const strings and not read from
    /// the lists.
    /// </summary>
    private static class ActionId
    {
        public const string HoverTalk = "wangYangming.hoverTalk";
        public const string More = "wangYangming.more";
        public const string Update = "wangYangming.update";
        public const string Talk = "wangYangming.talk";
        public const string Meditate = "wangYangming.meditate";
        public const string HealingMusic = "wangYangming.healingMusic";
        public const string Reminder = "wangYangming.reminder";
    }
}
