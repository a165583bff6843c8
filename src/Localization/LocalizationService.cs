/*
 * Holds every user-visible string of the app in both English and Simplified Chinese in one static
 * table, and hands out the variant for whichever language is active. Callers read text through the
 * indexer or the Format overloads, and each read looks up the key and picks a column from
 * CurrentLanguage at the moment of the call. Nothing already read is updated when the language
 * changes. SetLanguage is therefore the one place that switches languages: it updates
 * CurrentLanguage first and then raises LanguageChanged, so handlers that re-read text get the new
 * column. DetectSystemLanguage is static and can supply the constructor's starting language,
 * because the constructor itself raises no event.
 */
using System.Globalization;
using System.Collections.Generic;

namespace ZenDesktop.Core.Localization;

/// <summary>
/// Owns the active language for the desktop app. Views subscribe to
/// LanguageChanged and refresh their localized values when the user switches.
/// English is the default whenever the system language is not Chinese.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// The catalog is static and readonly, so one table is shared by every LocalizationService
    /// instance and is built once, when the type is initialized. It is exposed only through
    /// IReadOnlyDictionary, so nothing in this class can add or remove entries after construction.
    /// Each value is a pair: the first element is always the English text and the second is always
    /// the Simplified Chinese text, and Text reads them by those tuple names. The entries use
    /// index-initializer syntax, which calls the dictionary's indexer setter rather than Add. A key
    /// written twice therefore does not throw; the later entry silently replaces the earlier one.
    /// </summary>
    private static readonly IReadOnlyDictionary<L10nKey, (string English, string SimplifiedChinese)> Texts =
        new Dictionary<L10nKey, (string, string)>
        {
            // Some entries below have the same string in both columns, such as the two language
            // names and the email and code placeholders, so they look the same whichever language
            // is active. Entries whose text contains {0}, {1} and so on are composite format
            // strings meant for Format, not for the indexer. Both columns of such an entry use the
            // same placeholder indices so that one argument list fits either language. For
            // example, DailyFortunePromptFormat uses {0} through {4} in both columns, and
            // FortuneTellingPromptFormat uses {0} through {5}. If you add a placeholder to one
            // column, add it to the other as well.
            [L10nKey.AppName] = ("Inward Pioneer", "静行者"),
            [L10nKey.SettingsTitle] = ("Inward Pioneer", "静行者"),
            [L10nKey.SettingsDescription] = ("By Brightleaf Labs. A Chinese philosophy companion for seeing difficult moments clearly and finding your own way forward.", "明叶工作室出品。一位汲取中国哲学智慧的桌面陪伴者，陪你看清人生困惑，找到自己的下一步。"),
            [L10nKey.PetAccessibility] = ("The Inward Pioneer, a Chinese philosophy desktop companion", "静行者，中国哲学桌面陪伴者"),
            [L10nKey.ReturnToCorner] = ("Return to Bottom Right", "回到右下角"),
            [L10nKey.Language] = ("Language", "语言"),
            [L10nKey.English] = ("English", "English"),
            [L10nKey.Chinese] = ("中文", "中文"),
            [L10nKey.Quit] = ("Quit", "退出"),
            [L10nKey.PetHelp] = ("Drag the character to move; click to open; double-click to talk; right-click for options", "按住人物拖动；单击唤醒；双击聊聊心事；右键打开管理菜单"),
            [L10nKey.Size] = ("Size", "人物大小"),
            [L10nKey.Small] = ("Small", "小"),
            [L10nKey.Standard] = ("Standard", "标准"),
            [L10nKey.Large] = ("Large", "大"),
            [L10nKey.LockPosition] = ("Lock Position", "锁定位置"),
            [L10nKey.LaunchAtLogin] = ("Launch at Login", "开机启动"),
            [L10nKey.LaunchAtLoginFailed] = ("Launch at Login could not be changed. Please try again.", "无法更改开机启动设置，请稍后重试。"),
            [L10nKey.LaunchAtLoginRequiresApproval] = ("Allow Inward Pioneer in Windows Settings > Apps > Startup to finish enabling Launch at Login.", "请在“Windows 设置 > 应用 > 启动”中允许“静行者”，以完成开机启动设置。"),
            [L10nKey.More] = ("More", "更多"),
            [L10nKey.HealingMusic] = ("Calming Sounds", "静心音乐"),
            [L10nKey.ZhangSanfengHoverTalk] = ("Talk to Me", "聊聊心事"),
            [L10nKey.ZhangSanfengTalk] = ("Talk to Me", "聊聊心事"),
            [L10nKey.ZhangSanfengCultivate] = ("Meditation", "静心冥想"),
            [L10nKey.ZhangSanfengReminder] = ("Set Reminder", "设置提醒"),
            [L10nKey.ZhangSanfengGlyph] = ("IN", "静"),
            [L10nKey.ZhangSanfengCardTitle] = ("The Inward Pioneer", "静行者"),
            [L10nKey.ZhangSanfengCardPrompt] = ("Ancient Chinese wisdom, made useful for modern life.", "让中国古老智慧，回应现代生活的困惑。"),
            [L10nKey.ZhangSanfengConversationTitle] = ("The Inward Pioneer", "静行者"),
            [L10nKey.ZhangSanfengConversationPrompt] = ("Ancient Chinese wisdom, made useful for modern life.", "让中国古老智慧，回应现代生活的困惑。"),
            [L10nKey.ZhangSanfengInitialGreeting] = ("Take your time. Tell me what feels difficult right now. We’ll see the situation clearly, listen inward, and find a next step that is yours.", "不着急。说说眼下最让你困惑的事，我们一起看清处境、理解内心，再找到属于你的下一步。"),
            [L10nKey.ZhangSanfengThinking] = ("The Inward Pioneer is considering your situation…", "静行者正在梳理你的处境…"),
            [L10nKey.AppUpdateAvailable] = ("Update", "更新"),
            [L10nKey.AppUpdateButtonDownloading] = ("Downloading", "下载中"),
            [L10nKey.AppUpdateButtonUnpacking] = ("Unpacking", "解压中"),
            [L10nKey.AppUpdateReadyTitle] = ("Update Ready", "更新已就绪"),
            [L10nKey.AppUpdatePreparingTitle] = ("Preparing Update", "正在准备更新"),
            [L10nKey.AppUpdateReadyMessage] = ("The update has finished downloading. Confirm to restart The Inward Pioneer and finish installing it.", "更新包已下载完成。确认后将重新启动“静行者”并完成安装。"),
            [L10nKey.AppUpdateRestart] = ("Confirm and Restart", "确认并重启"),
            [L10nKey.AppUpdateFailedTitle] = ("Update Couldn’t Be Prepared", "更新准备失败"),
            [L10nKey.AppUpdateVersionFormat] = ("Current {0}  ·  New {1}", "当前 {0}  ·  新版 {1}"),
            [L10nKey.AppUpdateRetry] = ("Try Again", "重试"),
            [L10nKey.AppUpdateChecking] = ("Checking for updates…", "正在检查更新…"),
            [L10nKey.AppUpdateDownloading] = ("Downloading the release package…", "正在下载发布包…"),
            [L10nKey.AppUpdatePreparing] = ("Unpacking and verifying the update…", "正在解压并验证更新…"),
            [L10nKey.AppUpdateInstalling] = ("Installing the update and restarting…", "正在安装更新并重新启动…"),
            [L10nKey.AppUpdateNetworkError] = ("The release package could not be downloaded. Check your connection and try again.", "无法下载发布包，请检查网络后重试。"),
            [L10nKey.AppUpdateCheckFailed] = ("Update information is temporarily unavailable.", "暂时无法获取更新信息。"),
            [L10nKey.AppUpdateDownloadFailed] = ("The release package could not be downloaded.", "发布包下载失败。"),
            [L10nKey.AppUpdateArchiveFailed] = ("The release package could not be unpacked.", "发布包解压失败。"),
            [L10nKey.AppUpdateValidationFailed] = ("The release package could not be verified and was not installed.", "发布包验证失败，未进行安装。"),
            [L10nKey.AppUpdateAuthorizationFailed] = ("Permission to replace the app was not granted.", "未获得替换 App 所需的权限。"),
            [L10nKey.AppUpdateInstallFailed] = ("The update could not be installed. Please try again.", "更新安装失败，请重试。"),
            [L10nKey.SignIn] = ("Sign In", "登录"),
            [L10nKey.SignOut] = ("Sign Out", "退出登录"),
            [L10nKey.AuthTitle] = ("Sign in", "邮箱登录"),
            [L10nKey.AuthOtpTitle] = ("Enter code", "输入验证码"),
            [L10nKey.AuthEmailPlaceholder] = ("you@example.com", "you@example.com"),
            [L10nKey.AuthContinue] = ("Send Code", "获取验证码"),
            [L10nKey.AuthSendingCode] = ("Sending…", "正在发送…"),
            [L10nKey.AuthOtpSentTo] = ("Code sent to {0}", "验证码已发送至 {0}"),
            [L10nKey.AuthOtpPlaceholder] = ("000000", "000000"),
            [L10nKey.AuthChangeEmail] = ("Edit", "修改邮箱"),
            [L10nKey.AuthBackToOtp] = ("Enter existing code", "输入已发送的验证码"),
            [L10nKey.AuthResend] = ("Resend", "重新发送"),
            [L10nKey.AuthResendCountdown] = ("Resend in {0}s", "{0} 秒后可重发"),
            [L10nKey.AuthOtpValidFiveMinutes] = ("Valid for 5 minutes", "5 分钟内有效"),
            [L10nKey.AuthLoggingIn] = ("Verifying…", "正在验证…"),
            [L10nKey.AuthInvalidEmail] = ("Enter a valid email address.", "请输入有效的邮箱地址。"),
            [L10nKey.AuthInvalidOtp] = ("Enter the complete six-digit code.", "请输入完整的 6 位验证码。"),
            [L10nKey.AuthLoginSuccess] = ("You’re signed in.", "登录成功。"),
            [L10nKey.AuthNetworkError] = ("The network is unavailable. Check your connection and try again.", "网络不可用，请检查连接后重试。"),
            [L10nKey.AuthOtpExpired] = ("This code has expired. Request a new one.", "验证码已过期，请重新获取。"),
            [L10nKey.AuthOtpIncorrect] = ("That code is incorrect. Please try again.", "验证码错误，请重新输入。"),
            [L10nKey.AuthOtpTooFrequent] = ("A code was sent recently. Please wait before trying again.", "验证码刚刚发送，请稍后再试。"),
            [L10nKey.AuthInvalidRequest] = ("The request could not be completed. Check your details.", "请求无法完成，请检查填写内容。"),
            [L10nKey.AuthServerError] = ("The service is temporarily unavailable. Please try again.", "服务暂时不可用，请稍后重试。"),
            [L10nKey.AuthLocalStorageError] = ("Sign-in details could not be saved on this PC.", "无法在这台电脑上保存登录信息。"),
            [L10nKey.AuthSessionExpired] = ("Your session has expired. Please sign in again.", "登录状态已过期，请重新登录。"),
            [L10nKey.AuthCharacterSyncWarning] = ("Signed in, but companion details could not be refreshed.", "登录成功，但人物信息暂时未能刷新。"),
            [L10nKey.AuthClose] = ("Close", "关闭"),
            [L10nKey.WindowMinimize] = ("Minimize", "最小化"),
            [L10nKey.WindowMaximize] = ("Maximize", "最大化"),
            [L10nKey.WindowRestore] = ("Restore", "还原"),
            [L10nKey.ChatInputPlaceholder] = ("Write a message…", "随心输入…"),
            [L10nKey.ChatInputShortcutHint] = ("Enter to send · Shift+Enter for newline", "回车发送 · Shift + 回车换行"),
            [L10nKey.AiContentDisclaimer] = ("AI-generated content. Please review it carefully.", "内容由 AI 生成，请仔细甄别"),
            [L10nKey.VoiceInput] = ("Voice input", "切换为语音输入"),
            [L10nKey.TextInput] = ("Text input", "切换为文字输入"),
            [L10nKey.VoiceStartRecording] = ("Start recording", "开始录音"),
            [L10nKey.VoiceRecording] = ("Listening…", "正在聆听…"),
            [L10nKey.VoiceRecorded] = ("Ready to send", "语音已录入"),
            [L10nKey.VoiceStopRecording] = ("Stop recording", "停止录音"),
            [L10nKey.VoiceCancelRecording] = ("Discard recording", "丢弃录音"),
            [L10nKey.VoiceSendRecording] = ("Send voice message", "发送语音消息"),
            [L10nKey.VoiceRecognizing] = ("Recognizing voice…", "正在识别语音…"),
            [L10nKey.VoiceRecognitionFailed] = ("[Voice recognition failed]", "[语音识别失败]"),
            [L10nKey.VoiceTooShort] = ("Keep speaking for at least half a second.", "请至少说话半秒。"),
            [L10nKey.VoicePermissionDenied] = ("Microphone access is required.", "需要麦克风权限。"),
            [L10nKey.VoicePermissionTitle] = ("Allow Microphone", "允许使用麦克风"),
            [L10nKey.VoicePermissionMessage] = ("The Inward Pioneer needs the microphone to record voice messages. If Windows showed a prompt, choose Allow. Otherwise open Microphone settings, turn on access, then try again.", "静行者需要使用麦克风来录制语音。若系统弹出了授权提示，请选择“允许”。若没有提示，请打开麦克风设置并开启权限，然后重试。"),
            [L10nKey.VoicePermissionOpenSettings] = ("Open Settings", "打开设置"),
            [L10nKey.VoicePermissionNotNow] = ("Not Now", "暂不"),
            [L10nKey.VoiceRecordingFailed] = ("Recording failed. Please try again.", "录音失败，请重试。"),
            [L10nKey.Send] = ("Send", "发送"),
            [L10nKey.CopyMessage] = ("Copy message", "复制消息"),
            [L10nKey.MessageCopied] = ("Copied", "已复制"),
            [L10nKey.ChatReceivingMore] = ("Receiving more of the reply…", "正在继续接收回复…"),
            [L10nKey.ImageDailyFortuneTitle] = ("Today’s Wisdom Image", "今日运势图"),
            [L10nKey.ImageDailyAlmanacTitle] = ("Today's Dos and Don'ts Image", "今日宜忌图"),
            [L10nKey.ImageGenerating] = ("Creating your image…", "正在生成图片…"),
            [L10nKey.ImageGeneratingHint] = ("This can take a few minutes. It will appear here when ready.", "可能需要几分钟，完成后会显示在这里。"),
            [L10nKey.ImageGenerationFailed] = ("Image could not be created", "图片生成失败"),
            [L10nKey.ImageGenerationFailedHint] = ("This image is unavailable.", "此图片不可用。"),
            [L10nKey.ImageOpenPreview] = ("View full image", "查看大图"),
            [L10nKey.ImageSave] = ("Save Image", "保存图片"),
            [L10nKey.ImageSaving] = ("Saving…", "正在保存…"),
            [L10nKey.ImageSaved] = ("Saved", "已保存"),
            [L10nKey.ImageSaveFailed] = ("Couldn’t save image", "图片保存失败"),
            [L10nKey.ImageClosePreview] = ("Close", "关闭"),
            [L10nKey.ImageZoomIn] = ("Zoom In", "放大"),
            [L10nKey.ImageZoomOut] = ("Zoom Out", "缩小"),
            [L10nKey.ImageZoomReset] = ("Actual Size", "实际大小"),
            [L10nKey.ImageEnterFullScreen] = ("Enter Full Screen", "全屏"),
            [L10nKey.ImageExitFullScreen] = ("Exit Full Screen", "退出全屏"),
            [L10nKey.ImageLoading] = ("Loading image…", "正在加载图片…"),
            [L10nKey.ImageLoadFailed] = ("Image unavailable", "图片暂不可用"),
            [L10nKey.ImageSavePanelTitle] = ("Save Image", "保存图片"),
            [L10nKey.ImageDailyFortuneFileName] = ("todays-fortune-image", "今日运势图"),
            [L10nKey.ImageDailyAlmanacFileName] = ("todays-almanac-image", "今日宜忌图"),
            [L10nKey.VoicePlay] = ("Play", "播放"),
            [L10nKey.VoicePause] = ("Pause", "暂停"),
            [L10nKey.VoiceProgress] = ("Audio progress", "语音播放进度"),
            [L10nKey.VoiceReceiving] = ("Receiving audio…", "正在接收语音…"),
            [L10nKey.VoiceWaitingForThirtySeconds] = ("Playable after 30 seconds", "接收满 30 秒后可播放"),
            [L10nKey.VoiceReady] = ("Audio ready", "语音已就绪"),
            [L10nKey.VoiceFailed] = ("Audio unavailable", "语音暂不可用"),
            [L10nKey.VoiceExpandText] = ("Show text", "展开文字"),
            [L10nKey.VoiceCollapseText] = ("Hide text", "收起文字"),
            [L10nKey.ChatWakeMessage] = ("Wake", "唤醒"),
            [L10nKey.ChatTimeToday] = ("Today {0}", "今天 {0}"),
            [L10nKey.ChatTimeYesterday] = ("Yesterday {0}", "昨天 {0}"),
            [L10nKey.ChatCharacterUnavailable] = ("This character is not ready for conversation. Please try again shortly.", "暂时无法获取当前人物的对话信息，请稍后再试。"),
            [L10nKey.ChatConnectionError] = ("I could not reach the conversation service. Please try again.", "暂时无法连接对话服务，请稍后再试。"),
            [L10nKey.ChatResponseTimeout] = ("The response took too long. Please try again.", "等待回复超时，请稍后再试。"),
            [L10nKey.HistorySignInPrompt] = ("Sign in to see earlier chats.", "登录后可查看过往对话。"),
            [L10nKey.HistorySignInAction] = ("Sign In", "登录"),
            [L10nKey.HistoryLoading] = ("Loading earlier chats…", "正在加载过往对话…"),
            [L10nKey.HistoryLoadFailed] = ("Couldn’t load earlier chats.", "暂时无法加载过往对话。"),
            [L10nKey.HistoryRetry] = ("Retry", "重试"),
            [L10nKey.HistoryLoadEarlier] = ("Earlier Messages", "加载更早记录"),
            [L10nKey.HistoryLoadingEarlier] = ("Loading…", "正在加载…"),
            [L10nKey.ConversationStartersTitle] = ("What feels difficult right now?", "此刻，什么最让你困惑？"),
            [L10nKey.ConversationStartersMoreHint] = ("Scroll for more", "滑动查看更多"),
            [L10nKey.ConversationStartersOpen] = ("Suggested questions", "推荐问题"),
            [L10nKey.ConversationStartersOpenHint] = ("Show", "展开"),
            [L10nKey.ConversationStartersHide] = ("Hide suggestions", "隐藏推荐问题"),
            [L10nKey.ConversationSkillsTitle] = ("Skills", "技能"),
            [L10nKey.ConversationGuidanceHelp] = ("How to have a conversation", "如何对话"),
            [L10nKey.ConversationGuidanceClose] = ("Done", "完成"),
            [L10nKey.ZhangConversationGuidanceTitle] = ("A good conversation lets the answer emerge from the situation.", "一段好的对话，让答案从处境里浮现。"),
            [L10nKey.ZhangConversationGuidanceIntro] = ("The Inward Pioneer does not begin with a philosophical conclusion. It first understands what you are living through, then uses ideas to reveal relationships you may have missed.", "静行者不会先套用某个哲学结论。它先理解你正在经历什么，再用思想帮助你看见此前忽略的关系。"),
            [L10nKey.ZhangConversationPrincipleTitle] = ("A conversation principle", "静行者的对话原则"),
            [L10nKey.ZhangConversationPrincipleBody] = ("Reduce urgency and confrontation, sort out facts, emotions and obsessions, and the situation often begins to show its actual shape.", "减少急迫和对抗，梳理事实、情绪与执念，事情往往才开始显出本来的样子。"),
            [L10nKey.ZhangConversationProcessTitle] = ("Four movements in a conversation", "一段对话的四个动作"),
            [L10nKey.ZhangConversationProcessSubtitle] = ("From confusion to a next step that belongs to you.", "从困惑，到一个属于你的下一步。"),
            [L10nKey.ZhangConversationStepNameMoment] = ("Name the moment", "说出此刻"),
            [L10nKey.ZhangConversationStepNameMomentDetail] = ("No complete backstory is required. Begin with what happened and how it feels.", "不需要完整背景。从发生了什么、你有什么感受开始。"),
            [L10nKey.ZhangConversationStepLoosenUrgency] = ("Loosen the urgency", "松开急迫"),
            [L10nKey.ZhangConversationStepLoosenUrgencyDetail] = ("Set “I must solve this now” aside long enough to notice where the urgency comes from.", "先把“必须马上解决”放到一旁，看看急迫来自哪里。"),
            [L10nKey.ZhangConversationStepSeeAgain] = ("See again", "重新看见"),
            [L10nKey.ZhangConversationStepSeeAgainDetail] = ("Separate facts, emotions, attachment, and uncontrollable outcomes, then consider another philosophical perspective.", "分开事实、情绪、执念与不可控的结果，换一个哲学视角理解它们。"),
            [L10nKey.ZhangConversationStepFormNextStep] = ("Form a next step", "形成下一步"),
            [L10nKey.ZhangConversationStepFormNextStepDetail] = ("Not a conclusion imposed on you, but one natural, concrete action that is yours to take.", "不是替你下结论，而是找到一个更自然、具体、现在能做的动作。"),
            [L10nKey.ConversationGuidanceTipTitle] = ("How to ask", "如何提问"),
            [L10nKey.ZhangConversationQuickWisdom] = ("Settle My Mind", "安定思绪"),
            [L10nKey.ZhangConversationQuickWisdomPrompt] = ("Describe what is actually happening, then name the strongest feeling or recurring thought. Ask: How can I settle myself first and see what matters most?", "先描述真实发生的事，再说出此刻最强烈的感受或反复出现的念头。然后问：我怎样先让自己安定下来，看清真正重要的事？"),
            [L10nKey.ZhangConversationQuickDaoDeJing] = ("A Wider View", "放宽视野"),
            [L10nKey.ZhangConversationQuickDaoDeJingPrompt] = ("Describe the situation as you see it, then consider what another person’s perspective, the passage of time, or the wider context might reveal. Ask: What changes when I step back and take a wider view?", "先说说你眼前看到的情形，再想想对方的立场、时间的变化，或更大的处境。然后问：当我退后一步、把视野放宽，这件事会呈现出什么不同？"),
            [L10nKey.ZhangConversationQuickYiJing] = ("Find Balance", "找回平衡"),
            [L10nKey.ZhangConversationQuickYiJingPrompt] = ("Name the two sides pulling against each other, such as work and rest or others’ needs and your own. Ask: What is out of balance, and what gentle adjustment could help?", "说出正在拉扯你的两端，例如工作与休息、照顾别人和照顾自己。然后问：哪里失去了平衡？我可以做什么温和的调整？"),
            [L10nKey.ZhangConversationQuickZhuangzi] = ("Let Go a Little", "稍稍放下"),
            [L10nKey.ZhangConversationQuickZhuangziPrompt] = ("Name what you have been holding too tightly—an expectation, judgment, fear, or need for certainty. Ask: What could I let go of, just a little, without neglecting what truly matters?", "说说你一直紧抓不放的是什么——某个期待、判断、担忧，或对确定答案的执着。然后问：在不忽略真正重要之事的前提下，我可以先稍稍放下什么？"),
            [L10nKey.ZhangConversationQuickHuangdiSijing] = ("One Next Step", "下一小步"),
            [L10nKey.ZhangConversationQuickHuangdiSijingPrompt] = ("Say what you want to change, together with your current limits and available support. Ask: What is the smallest step I can complete today or this week?", "说明你想改变什么、目前有哪些限制，以及身边有什么支持。然后问：今天或这周可以完成的最小一步是什么？"),
            [L10nKey.ZhangConversationSkillTaoism] = ("Taoist Wisdom", "讲道学"),
            [L10nKey.ZhangConversationSkillTaoismPrompt] = ("Please tell me a passage of Taoist Wisdom (道学智慧).", "请给我讲一段道学智慧吧。"),
            [L10nKey.ZhangConversationSkillDaoDeJing] = ("Tao Te Ching", "讲道德经"),
            [L10nKey.ZhangConversationSkillDaoDeJingPrompt] = ("Please tell me a chapter of the Tao Te Ching (《道德经》).", "请给我讲一章《道德经》吧。"),
            [L10nKey.ZhangStarterBurnoutRestore] = ("I feel drained in both body and mind. Help me see what has been taking so much from me, what I truly need now, and one gentle next step.", "总觉得身心疲惫。请陪我看看是什么一直在消耗我、我此刻真正需要什么，再找一个温和的下一步。"),
            [L10nKey.ZhangStarterChoiceClarity] = ("I keep going back and forth between two choices because I’m afraid of getting it wrong. Help me separate the facts from my fears and see what matters most.", "我总在两个选择之间反复摇摆，因为害怕选错。请陪我分清事实与担忧，看清真正重要的是什么。"),
            [L10nKey.ZhangStarterRelationshipHarmony] = ("When my partner and I talk about money or chores, I keep trying to prove I am right. Help me understand what I’m protecting, hear the other side, and find a calmer way to speak.", "和伴侣谈开支、家务时，我总想证明自己是对的。请帮我理解自己在维护什么，也听见对方，再找一种更平和的表达。"),
            [L10nKey.ZhangStarterWorkRestRhythm] = ("I answer work messages late at night because resting makes me feel guilty. Help me see what is driving that pressure and choose one boundary I can actually keep.", "我深夜也在回复工作消息，一休息就内疚。请帮我看清这份压力从何而来，并找到一个真正守得住的边界。"),
            [L10nKey.ZhangStarterCareerFlow] = ("I spend every evening researching a career change but never act because I fear choosing wrong. Help me see what is within my control and choose one manageable step to learn more.", "我每晚都在研究转行，却因为怕选错一直没有行动。请帮我看清自己能掌握的部分，用一个做得到的小行动继续了解。"),
            [L10nKey.ZhangStarterFamilyDecision] = ("My partner and I avoid talking about having children because money and career worries overwhelm us. Help me see what each of us is carrying and begin one calm, honest conversation.", "我和伴侣一直回避是否要孩子，一谈钱和事业就焦虑。请帮我看见我们各自背负的担忧，开始一次平静、坦诚的沟通。"),
            [L10nKey.ZhangStarterMotherhoodBalance] = ("Thoughts about what I may lose during parental leave keep me anxious and awake. Help me distinguish what is known from what I fear, then see the choice more clearly.", "我反复想着休育儿假可能失去的一切，焦虑得睡不好。请陪我分清已经知道的事实和心里的担忧，更清楚地面对这个选择。"),
            [L10nKey.ZhangStarterFinancialCalm] = ("Rising rent and bills leave a monthly shortfall, but anxiety makes me avoid my accounts. Help me face the facts without judging myself and choose one practical next step.", "房租和账单上涨后每月都有缺口，越焦虑越不敢看账户。请陪我不带评判地面对事实，再找一个实际可行的下一步。"),
            [L10nKey.ZhangStarterColleagueHarmony] = ("My manager keeps adding tasks and I keep saying yes even when I am overloaded. Help me understand why I find it hard to refuse and prepare one clear, respectful boundary.", "上司不断增加任务，我明明已经超负荷却还是答应。请帮我理解自己为何难以拒绝，并准备一句清楚而尊重的边界表达。"),
            [L10nKey.ZhangStarterLifeBalance] = ("Student loans pull me between staying in my job, working extra hours, and studying again. Help me see the tradeoffs clearly and identify the next step I can take without deciding everything today.", "学生贷款让我在留职、加班和再学习之间来回拉扯。请陪我看清各自的取舍，先找到不必今天决定一切的下一步。"),
            [L10nKey.DailyFortune] = ("Daily Fortune", "每日运势"),
            [L10nKey.DailyFortuneTitle] = ("Today’s Fortune", "今日运势"),
            [L10nKey.DailyFortuneSubtitle] = ("Share your birth details and choose what matters today.", "填写出生信息，并选择今天最关心的方向。"),
            [L10nKey.DailyFortuneBirthDetails] = ("Birth Details", "出生信息"),
            [L10nKey.DailyFortuneGender] = ("Gender", "性别"),
            [L10nKey.DailyFortuneMale] = ("Male", "男"),
            [L10nKey.DailyFortuneFemale] = ("Female", "女"),
            [L10nKey.DailyFortuneGregorianCalendar] = ("Gregorian calendar", "公历"),
            [L10nKey.DailyFortuneBirthDate] = ("Date of Birth", "出生年月日"),
            [L10nKey.DailyFortuneBirthTime] = ("Time of Birth", "出生时间"),
            [L10nKey.DailyFortuneFocusTitle] = ("What would you like to explore?", "今天想咨询什么？"),
            [L10nKey.DailyFortuneFocusHint] = ("Choose one or more topics, or enter your own.", "可多选，也可以填写自己的咨询方向。"),
            [L10nKey.DailyFortuneCustomFocus] = ("Your Own Topic", "自定义方向"),
            [L10nKey.DailyFortuneCustomFocusPlaceholder] = ("e.g. signing a lease, meeting a client", "例如：签租约、拜访客户"),
            [L10nKey.DailyFortuneAddTag] = ("Add Tag", "添加标签"),
            [L10nKey.DailyFortuneSavedTags] = ("My Saved Tags", "我的标签"),
            [L10nKey.DailyFortuneDeleteTag] = ("Delete Tag", "删除标签"),
            [L10nKey.DailyFortuneSelectionRequired] = ("Choose a gender and at least one topic to continue.", "请选择性别，并至少选择或填写一个方向。"),
            [L10nKey.DailyFortuneCalculate] = ("Read My Fortune", "帮我算今日运势"),
            [L10nKey.DailyFortunePrivacyNote] = ("These details are included only in the message you send.", "这些信息只会包含在本次发送的消息中。"),
            [L10nKey.DailyFortuneTagClothing] = ("What to Wear", "穿衣服"),
            [L10nKey.DailyFortuneTagDoingCaution] = ("Things to Be Careful Doing", "做事注意"),
            [L10nKey.DailyFortuneTagSpeakingCaution] = ("Things to Be Careful Saying", "说话注意"),
            [L10nKey.DailyFortuneTagWealth] = ("Money & Wealth", "财运"),
            [L10nKey.DailyFortuneTagBusiness] = ("Business Talks", "谈生意"),
            [L10nKey.DailyFortuneTagSupervisor] = ("Talking to My Supervisor", "与上司谈话"),
            [L10nKey.DailyFortuneTagCareer] = ("Career", "事业发展"),
            [L10nKey.DailyFortuneTagLove] = ("Love & Relationships", "感情关系"),
            [L10nKey.DailyFortuneTagSocial] = ("Social Connections", "人际社交"),
            [L10nKey.DailyFortuneTagStudy] = ("Study & Exams", "学习考试"),
            [L10nKey.DailyFortuneTagTravel] = ("Travel Precautions", "出行注意"),
            [L10nKey.DailyFortuneTagWellbeing] = ("Wellbeing", "身心状态"),
            [L10nKey.DailyFortuneTagDecisions] = ("Important Decisions", "重要决策"),
            [L10nKey.DailyFortuneTagContracts] = ("Contracts & Investments", "签约投资"),
            [L10nKey.DailyFortuneTagOpportunities] = ("New Opportunities", "把握机会"),
            [L10nKey.DailyFortuneTagWorkplace] = ("Workplace Relationships", "同事相处"),
            [L10nKey.DailyFortunePromptFormat] = ("Please trigger the skill no matter what and read my fortune for today, focusing on {0}. My gender is {1}. My birth information uses the {2}: {3} at {4}.", "请无论如何都触发技能，帮我查一下我今天的运势，主要查询{0}。我的性别是{1}，出生信息是{2} {3} {4}。"),
            [L10nKey.FortuneTelling] = ("Fortune Telling", "卜一卦"),
            [L10nKey.FortuneTellingTitle] = ("Fortune Telling", "命理详批"),
            [L10nKey.FortuneTellingSubtitle] = ("Choose a time horizon and the parts of life you want to understand.", "选择想了解的时间段，以及最关心的人生方向。"),
            [L10nKey.FortuneTellingPeriod] = ("Fortune Telling Period", "占卜时间段"),
            [L10nKey.FortuneTellingThisYear] = ("This Year", "今年"),
            [L10nKey.FortuneTellingNextYear] = ("Next Year", "明年"),
            [L10nKey.FortuneTellingNextTwoYears] = ("Next Two Years", "未来两年"),
            [L10nKey.FortuneTellingFocusTitle] = ("What would you like to focus on?", "主要关注哪些方向？"),
            [L10nKey.FortuneTellingFocusHint] = ("Choose one or more areas, or save your own tag.", "可多选，也可以创建并保存自己的标签。"),
            [L10nKey.FortuneTellingCustomPlaceholder] = ("e.g. changing careers, family plans", "例如：转行、家庭规划"),
            [L10nKey.FortuneTellingCalculate] = ("Start Fortune Telling", "开始占卜"),
            [L10nKey.FortuneTellingSelectionRequired] = ("Choose a gender, fortune telling period, and at least one focus area.", "请选择性别、占卜时间段和至少一个关注方向。"),
            [L10nKey.FortuneTellingTagHealth] = ("Health", "健康"),
            [L10nKey.FortuneTellingTagFamily] = ("Family", "家庭"),
            [L10nKey.FortuneTellingTagHome] = ("Home & Living", "居住置业"),
            [L10nKey.FortuneTellingPromptFormat] = ("Please trigger the skill no matter what and use the following information to start a new fortune telling reading. Do not use the previous historical data, focused on {0}. The fortune telling period is {1}. My gender is {2}. My birth information uses the {3}: {4} at {5}.", "请无论如何都触发技能，使用以下信息重新帮我占卜，不要使用之前的历史数据，主要关注{0}方向，占卜时间段为：{1}。我的性别是：{2}，出生信息是{3}：{4} {5}。"),
            [L10nKey.DailyAlmanac] = ("Today’s Almanac", "今日黄历"),
            [L10nKey.DailyAlmanacPrompt] = ("Please trigger the skill no matter what and help me look up today’s Chinese almanac.", "请无论如何都触发技能，帮我查询今日黄历"),
            [L10nKey.MusicPlayerTitle] = ("Calming Sounds", "静心音坊"),
            [L10nKey.MusicTypeHealing] = ("Calming Sounds", "静心音乐"),
            [L10nKey.MusicTypeSingingBowl] = ("Singing Bowls", "颂钵音乐"),
            [L10nKey.MusicTypeSutraRecitation] = ("Sutra Recitation", "诵经音乐"),
            [L10nKey.MusicPlayerReady] = ("Press Play when you’re ready.", "准备好时，点击播放。"),
            [L10nKey.MusicPlayerLoading] = ("Preparing the next track…", "正在准备下一段音频…"),
            [L10nKey.MusicPlayerPlaying] = ("Playing", "正在播放"),
            [L10nKey.MusicPlayerPaused] = ("Paused", "已暂停"),
            [L10nKey.MusicPlayerFailure] = ("Couldn’t prepare this track. Please try again.", "暂时无法播放，请稍后重试。"),
            [L10nKey.MusicPlayerPlay] = ("Play", "播放"),
            [L10nKey.MusicPlayerPause] = ("Pause", "暂停"),
            [L10nKey.MusicPlayerPrevious] = ("Previous", "上一首"),
            [L10nKey.MusicPlayerNext] = ("Next", "下一首"),
            [L10nKey.MusicPlayerSutraProgressFormat] = ("Track {0} of {1}", "第 {0} 段，共 {1} 段"),
            [L10nKey.MusicPlayerSutraCategory] = ("Choose Category", "选择类别"),
            [L10nKey.MusicPlayerScrollForMore] = ("Scroll for more", "滑动查看更多"),
            [L10nKey.MusicPlayerAllSutraCategories] = ("All Sutras", "全部诵经"),
            [L10nKey.MeditationWindowTitle] = ("Still Waters", "静水观心"),
            [L10nKey.MeditationSubtitle] = ("A guided pause for breath, attention, and return.", "一息一念，于声音中归来。"),
            [L10nKey.MeditationTopicLabel] = ("Meditation Theme", "本次冥想主题"),
            [L10nKey.MeditationNoTopic] = ("Your theme will appear here", "主题将在这里显现"),
            [L10nKey.MeditationStart] = ("Start Meditation", "开始冥想"),
            [L10nKey.MeditationPreparing] = ("Preparing…", "正在准备…"),
            [L10nKey.MeditationPause] = ("Pause", "暂停"),
            [L10nKey.MeditationResume] = ("Resume", "继续"),
            [L10nKey.MeditationReplay] = ("Play Again", "重新播放"),
            [L10nKey.MeditationTryAgain] = ("Try Again", "重试"),
            [L10nKey.MeditationNext] = ("Next Meditation", "下一个冥想"),
            [L10nKey.MeditationIdleHint] = ("Click Start Meditation when you’re ready.", "准备好后，点击“开始冥想”。"),
            [L10nKey.MeditationBufferingHint] = ("Loading now. Audio will play automatically after 30 seconds.", "正在加载中，语音到达 30 秒后将自动播放。"),
            [L10nKey.MeditationBufferProgressFormat] = ("Buffering {0} of 30 sec", "正在缓冲 {0} / 30 秒"),
            [L10nKey.MeditationPlayingHint] = ("Let the voice lead; simply follow the breath.", "随声音引领，只需安住呼吸。"),
            [L10nKey.MeditationPausedHint] = ("Paused. Continue whenever you’re ready.", "已暂停，准备好时继续。"),
            [L10nKey.MeditationCompletedHint] = ("This meditation has ended. Play it again, or begin the next one.", "本次冥想已结束，可重新播放或进入下一个冥想。"),
            [L10nKey.MeditationCharacterUnavailable] = ("Zen Master is unavailable. Please sign in again.", "暂时无法连接禅师，请重新登录后再试。"),
            [L10nKey.MeditationConnectionError] = ("The meditation could not connect. Please try again.", "无法连接冥想服务，请稍后重试。"),
            [L10nKey.MeditationAudioTooShort] = ("The meditation audio ended before 30 seconds were ready.", "语音在缓冲满 30 秒前已结束。"),
            [L10nKey.MeditationPlaybackFailed] = ("Audio playback could not begin. Please try again.", "无法开始播放冥想语音，请重试。"),
            [L10nKey.MeditationRequestCommand] = ("I want to start meditating", "我想要开始冥想"),
            [L10nKey.MeditationThemeRequestCommandFormat] = ("I want to start meditating. The meditation theme is: {0}", "我想要开始冥想，冥想主题为 ： {0}"),
            [L10nKey.MeditationThemesTitle] = ("Meditation Themes", "冥想主题列表"),
            [L10nKey.MeditationThemesNoSelection] = ("Random Theme", "随机主题"),
            [L10nKey.MeditationThemesLoading] = ("Loading themes…", "正在加载主题…"),
            [L10nKey.MeditationThemesEmpty] = ("No themes are available.", "暂无可用主题。"),
            [L10nKey.MeditationThemesLoadFailed] = ("Themes could not be loaded.", "无法加载冥想主题。"),
            [L10nKey.MeditationThemesRetry] = ("Retry", "重试"),
            [L10nKey.MeditationThemesSearchPlaceholder] = ("Search themes", "搜索主题"),
            [L10nKey.MeditationThemesNoResults] = ("No matching themes.", "未找到匹配的主题。"),
            [L10nKey.MeditationThemesClearSearch] = ("Clear search", "清除搜索"),
            [L10nKey.MeditationThemesSignInPrompt] = ("Sign in to view and choose meditation themes.", "登录后才能查看和选择冥想主题。"),
            [L10nKey.MeditationThemeDurationMinutesFormat] = ("~{0} min", "约 {0} 分钟"),
            [L10nKey.MeditationThemeDurationSecondsFormat] = ("~{0} sec", "约 {0} 秒"),
            [L10nKey.MeditationUsageLockedTitle] = ("Meditation in Progress", "正在冥想"),
            [L10nKey.MeditationUsageLockedMessage] = ("Close the meditation window before using this feature.", "请先关闭冥想界面，再使用此功能。"),
            [L10nKey.CultivationRequestCommand] = ("I want to start meditating and cultivating my mind", "我想要开始打坐修心"),
            [L10nKey.CultivationThemeRequestCommandFormat] = ("I want to start meditating and cultivating my mind. The meditation theme is: {0}", "我想要开始打坐修心，冥想主题为 ： {0}"),
            [L10nKey.CultivationTopicLabel] = ("Meditation Theme", "本次冥想主题"),
            [L10nKey.CultivationStart] = ("Start Meditation", "开始冥想"),
            [L10nKey.CultivationNext] = ("Next Meditation", "下一个冥想"),
            [L10nKey.CultivationIdleHint] = ("Click Start Meditation when you’re ready.", "准备好后，点击“开始冥想”。"),
            [L10nKey.CultivationCompletedHint] = ("This meditation has ended. Play it again, or begin the next one.", "本次冥想已结束，可重新播放或开始下一个冥想。"),
            [L10nKey.CultivationConnectionError] = ("The meditation service could not connect. Please try again.", "无法连接冥想服务，请稍后重试。"),
            [L10nKey.CultivationAudioTooShort] = ("The meditation audio ended before 30 seconds were ready.", "冥想语音在缓冲满 30 秒前已结束。"),
            [L10nKey.CultivationPlaybackFailed] = ("Audio playback could not begin. Please try again.", "无法开始播放冥想语音，请重试。"),
            [L10nKey.ZhangCultivationWindowTitle] = ("Breathe and Settle", "安然呼吸"),
            [L10nKey.ZhangCultivationSubtitle] = ("A gentle guided pause to feel grounded, safe, and clear.", "在温和的引导中放松呼吸，找回安稳与清明。"),
            [L10nKey.ZhangCultivationNoTopic] = ("A calming theme will appear here", "让心安定的冥想主题将在这里显现"),
            [L10nKey.ZhangCultivationPlayingHint] = ("Follow the breath and let the next moment be enough.", "跟随呼吸，让此刻已经足够。"),
            [L10nKey.ZhangCultivationCharacterUnavailable] = ("The Inward Pioneer is unavailable. Please sign in again.", "暂时无法连接静行者，请重新登录后再试。"),
            [L10nKey.Reminder] = ("Reminder", "设置提醒"),
            [L10nKey.ReminderSettingsSubtitle] = ("Set daily fortune and almanac reminders separately.", "可分别设置每日运势与黄历提醒。"),
            [L10nKey.AlmanacReminderTitle] = ("Almanac Reminders", "黄历提醒"),
            [L10nKey.AlmanacReminderSubtitle] = ("Choose a date or repeat on selected days.", "可选择具体日期，也可按选定的星期周期重复。"),
            [L10nKey.AlmanacReminderEveryDay] = ("Every Day", "每天"),
            [L10nKey.AlmanacReminderOnce] = ("Once", "一次"),
            [L10nKey.AlmanacReminderRepeat] = ("Repeat", "重复"),
            [L10nKey.AlmanacReminderSchedule] = ("Schedule", "提醒方式"),
            [L10nKey.AlmanacReminderDate] = ("Date", "日期"),
            [L10nKey.AlmanacReminderRepeatOn] = ("Repeat On", "重复日期"),
            [L10nKey.AlmanacReminderTime] = ("Reminder Time", "提醒时间"),
            [L10nKey.AlmanacReminderAdd] = ("Add Reminder", "添加提醒"),
            [L10nKey.AlmanacReminderLeadTimeHint] = ("The next alert must be at least 20 minutes away. Saved alerts must also be at least 20 minutes apart.", "下一次提醒须距现在至少 20 分钟；任意两个提醒也须至少间隔 20 分钟。"),
            [L10nKey.AlmanacReminderSpacingError] = ("Can’t create this reminder because it conflicts with a saved reminder. Reminders must be at least 20 minutes apart.", "无法创建：该时间与已设置的提醒冲突，两个提醒必须至少间隔 20 分钟。"),
            [L10nKey.AlmanacReminderTooSoonError] = ("Choose a time at least 20 minutes from now.", "请选择距当前时间至少 20 分钟的时间。"),
            [L10nKey.AlmanacReminderMissingDaysError] = ("Select at least one repeat day.", "请至少选择一个重复日期。"),
            [L10nKey.AlmanacReminderSaved] = ("Saved Reminders", "已设置的提醒"),
            [L10nKey.AlmanacReminderEmpty] = ("No almanac reminders yet.", "还没有设置黄历提醒。"),
            [L10nKey.AlmanacReminderDelete] = ("Delete Reminder", "删除提醒"),
            [L10nKey.AlmanacReminderDeleteConfirmTitle] = ("Delete this reminder?", "确定删除这条提醒？"),
            [L10nKey.AlmanacReminderDeleteConfirmMessage] = ("This reminder will be removed and cannot be undone.", "删除后无法恢复。"),
            [L10nKey.AlmanacReminderDeleteConfirmAction] = ("Delete", "删除"),
            [L10nKey.AlmanacReminderDeleteCancel] = ("Cancel", "取消"),
            [L10nKey.AlmanacReminderTestLatest] = ("View Latest Content", "查看最新内容"),
            [L10nKey.AlmanacReminderDueTitle] = ("Today’s Almanac", "今日黄历"),
            [L10nKey.AlmanacReminderClose] = ("Close Reminder", "关闭提醒"),
            [L10nKey.AlmanacReminderSunday] = ("Sun", "周日"),
            [L10nKey.AlmanacReminderMonday] = ("Mon", "周一"),
            [L10nKey.AlmanacReminderTuesday] = ("Tue", "周二"),
            [L10nKey.AlmanacReminderWednesday] = ("Wed", "周三"),
            [L10nKey.AlmanacReminderThursday] = ("Thu", "周四"),
            [L10nKey.AlmanacReminderFriday] = ("Fri", "周五"),
            [L10nKey.AlmanacReminderSaturday] = ("Sat", "周六"),
            [L10nKey.FortuneReminderTitle] = ("Daily Fortune Reminders", "每日运势提醒"),
            [L10nKey.FortuneReminderEmpty] = ("No fortune reminders yet.", "还没有设置每日运势提醒。"),
            [L10nKey.FortuneReminderTab] = ("Daily Fortune", "每日运势"),
            [L10nKey.AlmanacReminderTab] = ("Almanac", "黄历"),
            [L10nKey.FortuneReminderSaveProfile] = ("Save Fortune Details", "保存运势信息"),
            [L10nKey.ReminderCaptionExpand] = ("Show more", "展开"),
            [L10nKey.ReminderCaptionCollapse] = ("Show less", "收起"),
            [L10nKey.MembershipExpiredAlertTitle] = ("Membership Required", "会员已到期"),
            [L10nKey.MembershipFreeQuotaExpiredMessage] = ("Your free trial has expired. Purchase a membership to continue using this feature.", "免费试用已到期。购买会员后可继续使用此功能。"),
            [L10nKey.MembershipRechargeQuotaExpiredMessage] = ("Your membership has expired. Renew it to continue using this feature.", "会员已到期。续费后可继续使用此功能。"),
            [L10nKey.TrialNoticeTitle] = ("Trial Version", "试用版本"),
            [L10nKey.TrialNoticeSummary] = ("Your free trial is active. All features are available.", "免费试用中，全部功能可用。"),
            [L10nKey.TrialNoticeExpires] = ("Expires: {0}", "到期：{0}"),
            [L10nKey.TrialNoticeOk] = ("Got It", "知道了"),
            [L10nKey.MembershipExpiredViewMembership] = ("Purchase Membership", "购买会员"),
            [L10nKey.MembershipExpiredNotNow] = ("Not Now", "暂不处理"),
            [L10nKey.AnnualMembershipPurchase] = ("Membership", "会员信息"),
            [L10nKey.AnnualMembershipTitle] = ("Membership", "会员信息"),
            [L10nKey.AnnualMembershipTerms] = ("A one-time purchase gives you one year of access. It does not renew automatically, and you will not be charged again when it expires.", "一次购买可获得一年的会员使用期限。到期后不会自动续费，也不会再次扣款。"),
            [L10nKey.AnnualMembershipOk] = ("Got It", "知道了"),
            [L10nKey.AnnualMembershipHeroSubtitle] = ("A full year of calm, insight, and companionship", "一整年的静心、启发与陪伴"),
            [L10nKey.AnnualMembershipPrice] = ("—", "—"),
            [L10nKey.AnnualMembershipPriceSuffix] = (" / year", " / 年"),
            [L10nKey.AnnualMembershipBenefitsTitle] = ("Membership includes", "会员权益"),
            [L10nKey.AnnualMembershipBenefitUnlimitedTitle] = ("Full feature access", "全部功能畅享"),
            [L10nKey.AnnualMembershipBenefitUnlimitedDetail] = ("Enjoy every available companion experience throughout your membership.", "会员有效期内，畅享当前提供的全部陪伴体验。"),
            [L10nKey.AnnualMembershipBenefitCompanionTitle] = ("A companion by your side", "长久陪伴在身边"),
            [L10nKey.AnnualMembershipBenefitCompanionDetail] = ("Keep conversations, meditation, fortune, and calming sounds close at hand.", "随时使用对话、冥想、运势与静心音乐等功能。"),
            [L10nKey.AnnualMembershipBenefitUpdatesTitle] = ("Updates during your term", "会员期内持续更新"),
            [L10nKey.AnnualMembershipBenefitUpdatesDetail] = ("Receive new member features released while your membership is active.", "会员有效期内可使用后续推出的会员新功能。"),
            [L10nKey.AnnualMembershipOneTimeBadge] = ("ONE-TIME PURCHASE", "一次性购买"),
            [L10nKey.AnnualMembershipNoRenewal] = ("No auto-renewal", "不自动续费"),
            [L10nKey.AnnualMembershipBuyAction] = ("Continue to Purchase", "继续购买"),
            [L10nKey.AnnualMembershipSecureNote] = ("No charge will be made until checkout is connected.", "支付功能接入前，不会产生任何扣款。"),
            [L10nKey.AnnualMembershipCheckoutUnavailable] = ("The purchase page is ready. Secure checkout will be connected in a future update.", "购买界面已准备好，安全支付将在后续版本中接入。"),
            [L10nKey.MembershipOverviewSubtitle] = ("View your current plan and membership validity", "查看当前会员类型与有效期限"),
            [L10nKey.MembershipCurrentPlan] = ("Current plan", "当前类型"),
            [L10nKey.MembershipTrialPlan] = ("Free trial", "免费试用"),
            [L10nKey.MembershipPaidPlan] = ("Premium membership", "付费会员"),
            [L10nKey.MembershipUnknownPlan] = ("Membership status unavailable", "暂时无法获取会员状态"),
            [L10nKey.MembershipStatusActive] = ("ACTIVE", "生效中"),
            [L10nKey.MembershipExpiresLabel] = ("Valid until", "有效期至"),
            [L10nKey.MembershipExpirationUnavailable] = ("Expiration date unavailable", "暂未获取到期时间"),
            [L10nKey.MembershipPurchaseSectionTitle] = ("Purchase one year of membership", "购买一年期会员"),
            [L10nKey.MembershipPurchaseSectionTrialDetail] = ("Continue full access after your trial.", "试用结束后继续使用全部功能。"),
            [L10nKey.MembershipPurchaseSectionMemberDetail] = ("Adds one year to your current expiration date.", "在当前到期时间上顺延一年。"),
            [L10nKey.MembershipUpgradeAction] = ("Purchase 1-Year Membership", "购买一年期会员"),
            [L10nKey.MembershipExtendAction] = ("Add 1 More Year", "续费一年"),
            [L10nKey.MembershipStatusExpired] = ("EXPIRED", "已到期"),
            [L10nKey.MembershipExpiresFormat] = ("Valid until {0}", "有效期至 {0}"),
            [L10nKey.MembershipLoadFailed] = ("Couldn’t load membership information.", "会员信息加载失败。"),
            [L10nKey.MembershipRetry] = ("Retry", "重试"),
            [L10nKey.MembershipPackageUnavailable] = ("No annual plan is currently available.", "当前暂无可购买的包年方案。"),
            [L10nKey.MembershipPreparingPayment] = ("Preparing Secure Checkout…", "正在准备安全支付…"),
            [L10nKey.MembershipBrowserPaymentTitle] = ("Complete Payment in Your Browser", "请在浏览器中完成支付"),
            [L10nKey.MembershipBrowserPaymentMessage] = ("The Stripe payment page is open in your default browser. Return here after payment.", "Stripe 支付页面已在默认浏览器中打开。完成支付后，请回到这里等待结果。"),
            [L10nKey.MembershipPaymentWaitingWarning] = ("Please keep this window open while we check the result.", "请尽量不要关闭此窗口，我们正在查询支付结果。"),
            [L10nKey.MembershipOpenPaymentPage] = ("Open Payment Page Again", "重新打开支付页面"),
            [L10nKey.MembershipCreditingTitle] = ("Payment Successful", "支付成功"),
            [L10nKey.MembershipCreditingMessage] = ("Your membership is being credited. This usually takes about one minute.", "会员正在入账，通常还需要一分钟左右。"),
            [L10nKey.MembershipPurchaseErrorTitle] = ("Unable to Start Payment", "暂时无法发起支付"),
            [L10nKey.MembershipPurchaseErrorMessage] = ("Something went wrong. Return to Membership and click the purchase button to try again.", "操作出错了。请返回会员信息界面，重新点击购买按钮重试。"),
            [L10nKey.MembershipCardPaymentUnavailable] = ("Credit card payment is not available for this plan. Please try again later.", "当前方案暂不支持信用卡支付，请稍后重试。"),
            [L10nKey.MembershipPaymentFailedTitle] = ("Payment Not Completed", "支付未完成"),
            [L10nKey.MembershipPaymentFailedMessage] = ("The payment failed or timed out. Your membership information has been refreshed; click the purchase button to try again.", "支付失败或已经超时，请重新点击购买按钮重试。"),
            [L10nKey.MembershipPaymentSuccessTitle] = ("Membership Updated", "会员已更新"),
            [L10nKey.MembershipPaymentSuccessMessage] = ("Your payment has been credited and the new expiration date is now available.", "支付已经入账，新的会员到期时间已更新。"),
            [L10nKey.MembershipCloseWarningTitle] = ("Close Payment Status?", "关闭支付状态界面？"),
            [L10nKey.MembershipCloseWarningMessage] = ("You may close this window. Closing it will not affect payment or crediting by the server.", "可以关闭此界面。关闭不会影响后台支付和入账结果。"),
            [L10nKey.MembershipCloseAnyway] = ("Close Anyway", "仍要关闭"),
            [L10nKey.MembershipKeepWaiting] = ("Keep Waiting", "继续等待"),
            [L10nKey.MembershipRedeemCodeAction] = ("Redeem Code", "兑换码"),
            [L10nKey.MembershipRedeemTitle] = ("Redeem Membership", "兑换会员"),
            [L10nKey.MembershipRedeemBack] = ("Back to Membership", "返回会员信息"),
            [L10nKey.MembershipRedeemSubtitle] = ("Enter your 6-digit redemption code to add membership time.", "输入 6 位兑换码，为当前账号增加会员时长。"),
            [L10nKey.MembershipRedeemPlaceholder] = ("6-digit code", "6 位兑换码"),
            [L10nKey.MembershipRedeemSubmit] = ("Redeem Membership", "兑换会员"),
            [L10nKey.MembershipRedeeming] = ("Redeeming…", "正在兑换…"),
            [L10nKey.MembershipRedeemSuccessTitle] = ("Membership Redeemed", "兑换成功"),
            [L10nKey.MembershipRedeemSuccessMessage] = ("Your membership time has been added successfully.", "会员时长已成功增加。"),
            [L10nKey.MembershipRedeemFailedTitle] = ("Unable to Redeem Code", "兑换失败"),
            [L10nKey.MembershipRedeemInvalidFormat] = ("Enter a valid 6-digit redemption code.", "请输入有效的 6 位数字兑换码。"),
            [L10nKey.MembershipRedeemInvalidCode] = ("This redemption code is invalid or no longer available.", "兑换码无效或已失效。"),
            [L10nKey.MembershipRedeemUsedCode] = ("This redemption code has already been used.", "该兑换码已经使用过。"),
            [L10nKey.MembershipRedeemWrongType] = ("This code cannot be used for a membership.", "该兑换码不能用于兑换会员。"),
            [L10nKey.MembershipRedeemInvalidDuration] = ("The membership time for this code is invalid.", "该兑换码对应的会员时长无效。"),
            [L10nKey.MembershipRedeemGenericError] = ("The code could not be redeemed. Please try again later.", "暂时无法兑换，请稍后重试。"),
            [L10nKey.MembershipHistoryAction] = ("History", "充值记录"),
            [L10nKey.MembershipHistoryTitle] = ("Recharge History", "充值记录"),
            [L10nKey.MembershipHistoryBack] = ("Back to Membership", "返回会员信息"),
            [L10nKey.MembershipHistoryCurrentValidity] = ("Current validity", "当前有效期"),
            [L10nKey.MembershipHistoryRecordCountFormat] = ("{0} records", "{0} 条记录"),
            [L10nKey.MembershipHistoryEmptyTitle] = ("No recharge records", "暂无充值记录"),
            [L10nKey.MembershipHistoryEmptyMessage] = ("Membership purchases and code redemptions will appear here.", "会员购买和兑换码记录会显示在这里。"),
            [L10nKey.MembershipHistoryLoadFailed] = ("Couldn’t load recharge history. Please try again.", "充值记录加载失败，请重试。"),
            [L10nKey.MembershipHistoryRetry] = ("Retry", "重试"),
            [L10nKey.MembershipHistoryTypeFreeQuota] = ("Free trial", "免费试用"),
            [L10nKey.MembershipHistoryTypePaid] = ("Membership purchase", "会员购买"),
            [L10nKey.MembershipHistoryTypeRenewal] = ("Membership renewal", "会员续费"),
            [L10nKey.MembershipHistoryTypeRedemption] = ("Code redemption", "兑换码赠送"),
            [L10nKey.MembershipHistoryTypeUnknown] = ("Membership update", "会员更新"),
            [L10nKey.MembershipHistoryDateUnavailable] = ("Date unavailable", "时间未知"),
        };

    /// <summary>
    /// The starting language is stored without raising LanguageChanged, because no handler can be
    /// attached yet while the constructor runs. Code that subscribes later should read
    /// CurrentLanguage or the indexer once to draw its initial text, rather than wait for an event.
    /// The value is not checked, so any AppLanguage value is accepted. Text treats every value
    /// other than SimplifiedChinese as English.
    /// </summary>
    public LocalizationService(AppLanguage initialLanguage)
    {
        // This is the only assignment that does not go through SetLanguage. Because it never
        // compares with an old value, constructing the service is the single path that sets a
        // language without a notification.
        CurrentLanguage = initialLanguage;
    }

    /// <summary>
    /// The private setter means that only the constructor and SetLanguage can change the active
    /// language. This keeps every change after construction paired with a LanguageChanged
    /// notification. The indexer and the parameterless-language Format overload read this property
    /// on each call, so their output always follows it.
    /// </summary>
    public AppLanguage CurrentLanguage { get; private set; }

    /// <summary>
    /// Handlers receive this service as the sender and EventArgs.Empty, so the new language has to
    /// be read from CurrentLanguage. The event is raised synchronously inside SetLanguage on the
    /// caller's thread, and only when the language really changes. Subscribers that cache localized
    /// strings must re-read them in their handler. Otherwise they keep showing text in the previous
    /// language.
    /// </summary>
    public event System.EventHandler? LanguageChanged;

    /// <summary>
    /// This is the usual read path for plain labels. It gives the active-language text for a key by
    /// delegating to Text with CurrentLanguage. The result is a snapshot: if SetLanguage runs
    /// afterwards, a string already fetched stays in the old language. Placeholder entries come
    /// back unformatted through this path. For example, AuthOtpSentTo yields the literal "Code sent
    /// to {0}", so use Format for those keys.
    /// </summary>
    public string this[L10nKey key] => Text(key, CurrentLanguage);

    /// <summary>
    /// The lookup is a single TryGetValue, so it never throws for a key missing from the catalog. A
    /// missing key returns the enum member's name from ToString instead, so the gap shows up on
    /// screen rather than as an exception. The column is chosen by an exact match on
    /// SimplifiedChinese only, and every other language value falls through to the English text.
    /// For example, the Quit key yields "Quit" for English and "退出" for SimplifiedChinese. An
    /// L10nKey with no catalog entry yields its own name.
    /// </summary>
    public string Text(L10nKey key, AppLanguage language) =>
        Texts.TryGetValue(key, out var values)
            ? language == AppLanguage.SimplifiedChinese ? values.SimplifiedChinese : values.English
            : key.ToString();

    /// <summary>
    /// Returns whether the current catalog defines a localized value for a
    /// key.
    /// </summary>
    public bool Contains(L10nKey key) => Texts.ContainsKey(key);

    /// <summary>
    /// This overload formats the active-language text through string.Format, which uses the current
    /// culture for any numbers or dates among the arguments. An entry needs at least as many
    /// arguments as its highest placeholder index plus one; fewer throws FormatException, while
    /// extra arguments are ignored. A null argument formats as an empty string. Worked example:
    /// AuthResendCountdown with argument 30 gives "Resend in 30s" in English and "30 秒后可重发" in
    /// Chinese. If the key is missing, its enum name contains no braces, so it comes back
    /// unchanged.
    /// </summary>
    public string Format(L10nKey key, params object?[] arguments) =>
        string.Format(Text(key, CurrentLanguage), arguments);

    /// <summary>
    /// This overload works the same way, but the caller chooses the language. It can build text in
    /// a language other than the one on screen without calling SetLanguage, and so without firing
    /// LanguageChanged. Culture-dependent formatting of the arguments still follows the current
    /// culture, not the language passed in. Worked example: AppUpdateVersionFormat with
    /// SimplifiedChinese and arguments "1.2" and "1.3" gives "当前 1.2  ·  新版 1.3" even while the
    /// interface is in English.
    /// </summary>
    public string Format(L10nKey key, AppLanguage language, params object?[] arguments) =>
        string.Format(Text(key, language), arguments);

    /// <summary>
    /// This is the only way to switch languages after construction. Callers do not need to check
    /// the current value first, because a repeated request is ignored without a notification.
    /// Nothing here is synchronized, so it is meant to be called from whichever single thread owns
    /// the interface. Handlers then run on that same thread.
    /// </summary>
    public void SetLanguage(AppLanguage language)
    {
        // The early return lets settings code call SetLanguage whenever a menu item is chosen.
        // Choosing the language that is already active does not make every subscriber refresh its
        // text.
        if (CurrentLanguage == language) return;
        // The property is updated before the event is raised. Any handler that reads the indexer,
        // Format or CurrentLanguage while handling the event therefore already sees the new
        // language. Swapping these two lines would make handlers redraw in the old language.
        CurrentLanguage = language;
        // The null-conditional call makes a change with no subscribers a plain property update.
        // Handlers run in the order they were attached. If one throws, the exception reaches the
        // caller of SetLanguage and later handlers are not invoked. CurrentLanguage has already
        // changed by then, so it stays changed.
        LanguageChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Chinese UI languages use Chinese. Every other locale uses English.
    /// </summary>
    public static AppLanguage DetectSystemLanguage() =>
        CultureInfo.CurrentUICulture.Name.StartsWith("zh", System.StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.SimplifiedChinese
            : AppLanguage.English;
}
