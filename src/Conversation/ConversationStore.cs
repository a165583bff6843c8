/*
 * Keeps the transcript of a chat with the pet character. It appends user text or voice, streams
 * the reply from the text chat client into a live bubble, attaches TTS audio and generated images
 * to that bubble, and merges paged server history in front of the live messages. A send creates a
 * request id and a response id. Socket events pass through MarshalEventAsync, then
 * ApplySocketEvent under _socketEventGate, then ConsumeSocketEvent, and events for cancelled or
 * removed responses are dropped. Image trackers start a polling task once the reply stops
 * streaming. History loads share one CancellationTokenSource slot plus a request id, so a stale
 * completion is ignored. State changes end in Notify, and Messages is always swapped for a new
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZenDesktop.Core.Conversation;

public sealed partial class ConversationStore
{
    /// <summary>
    /// Items requested per history page. UpdateHasMoreHistory also uses it when the server reports
    /// no total: a page of 10 or more items is taken to mean more pages exist.
    /// </summary>
    public const int HistoryPageSize = 10;
    /// <summary>
    /// RegisterStarterUse shows the starter board while the stored count is below this. The counts
    /// 0 through 9 show the board and increment, so each key gets ten showing uses.
    /// </summary>
    public const int StarterUseLimit = 10;
    /// <summary>
    /// Combined with a device IMEI by ImeiScopedStorage.PreferenceKey, so each device keeps its own
    /// starter use count.
    /// </summary>
    public const string StarterUseKeyPrefix = "desktopPet.conversationStarters.useCount";
    /// <summary>
    /// NormalizedHistoryText treats a history text equal to this marker, after trimming, as absent,
    /// so no bubble is built for it.
    /// </summary>
    public const string IgnoreOlderSessionMarker = "__##_USER_SESSION_ITEM_ANSWER_IGNORE_OLDER_SESSION_ITEMS__##__";

    private readonly ITextChatClient _textChatClient;
    private readonly ITextChatIdentityProvider _identityProvider;
    private readonly IConversationHistoryProvider _historyProvider;
    private readonly ITaoistConversationImageProvider _imageProvider;
    private readonly ZenDesktop.Core.Localization.LocalizationService _localization;
    private readonly ZenDesktop.Core.Characters.IPetCharacterPlugin _plugin;
    private readonly IConversationAudioPlayer _audioPlayer;
    private readonly ConversationVoiceStore _voiceStore;
    private readonly ConversationImageStore _imageStore;
    private readonly ZenDesktop.Core.Persistence.PreferenceStore _preferences;
    private readonly TaoistImagePollingConfiguration _imagePollingConfiguration;
    /// <summary>
    /// Server item ids already turned into messages. It is rebuilt on the first page and grown on
    /// later pages. It is used to skip overlapping items and is compared with the server total.
    /// </summary>
    private readonly HashSet<string> _loadedHistoryItemIds = [];
    /// <summary>
    /// Caches keyed by server item id. They are filled from the local stores before MessagesFrom
    /// runs, so history bubbles get file-backed audio and ready images.
    /// </summary>
    private readonly Dictionary<string, ConversationVoiceRecord> _historyVoiceRecords = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ConversationImageRecord> _historyImageRecords = new(StringComparer.Ordinal);
    /// <summary>
    /// Runs an action on the UI side, and by default runs it inline. PollImageAsync reads values
    /// set inside the action right after the call returns, so it relies on the action having run by
    /// then.
    /// </summary>
    private readonly Action<Action> _marshalToUi;
    /// <summary>
    /// Device IMEI each response was sent with. It stays past the end of the send while an image
    /// tracker exists, so polling and image saving can still reach that device.
    /// </summary>
    private readonly Dictionary<Guid, string> _responseDeviceImeis = [];
    /// <summary>
    /// At most one tracker per response id. Its presence means image generation is in progress for
    /// that bubble.
    /// </summary>
    private readonly Dictionary<Guid, ImageGenerationTracker> _imageGenerationTrackers = [];
    /// <summary>
    /// Presence of an entry means polling has started for that response. StartImagePollingIfReady
    /// checks it so that no second poller starts.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _imagePollingTasks = [];
    /// <summary>
    /// Response ids whose later socket events ApplySocketEvent must drop. It is read and written
    /// under _socketEventGate.
    /// </summary>
    private readonly HashSet<Guid> _cancelledResponseIds = [];
    /// <summary>
    /// Guards the active audio session and the cancelled ids. Audio and TextFragment events are
    /// applied on the client's callback thread rather than through _marshalToUi.
    /// </summary>
    private readonly object _socketEventGate = new();
    private Guid? _activeResponseId;
    private TtsPcmStreamSession? _activeAudioSession;
    private string? _activeDeviceImei;
    /// <summary>
    /// Identifies the one history load whose completion may still touch state. CancelHistoryLoad
    /// and newer loads overwrite it, so older tasks see a mismatch.
    /// </summary>
    private Guid? _historyRequestId;
    /// <summary>
    /// Non-null while an initial or later-page load runs. It blocks both
    /// RequestHistoryIfAuthenticated and LoadMoreHistory from starting a second load.
    /// </summary>
    private CancellationTokenSource? _historyLoadCts;
    /// <summary>
    /// Device whose first page is merged. A repeated initial load for the same device returns early
    /// unless a forced refresh cleared this.
    /// </summary>
    private string? _loadedHistoryDeviceImei;
    /// <summary>
    /// Fixed when the first page loads. Later pages pass the same snapshot, so paging stays
    /// consistent while new chats arrive.
    /// </summary>
    private DateTimeOffset? _historySnapshotDate;
    private int _historyPage;
    private ZenDesktop.Core.Characters.PetCharacter _conversationCharacter;
    private bool _isReplying;
    private bool _isAwaitingResponse;
    private bool _isGeneratingImage;
    private Guid? _activeRequestId;
    /// <summary>
    /// Time of the last accepted LoadMoreHistory call, used for a two-second throttle.
    /// </summary>
    private DateTimeOffset _lastHistoryLoadMoreAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Replaced with a new list on every change rather than edited. The message objects themselves
    /// are still mutated in place.
    /// </summary>
    public IReadOnlyList<ConversationMessage> Messages { get; private set; } = [];
    public string Draft { get; set; } = "";
    public bool CanShowConversationStarters { get; private set; } = true;
    /// <summary>
    /// Regenerated by each BeginConversation call.
    /// </summary>
    public Guid PresentationId { get; private set; } = Guid.NewGuid();

    /// <summary>
    /// Optional dependencies fall back to a no-op audio player, default stores, production polling
    /// timings and an inline marshaller. Audio player changes are re-raised as Changed, so views
    /// refresh progress through this store.
    /// </summary>
    public ConversationStore(
        ITextChatClient textChatClient,
        ITextChatIdentityProvider identityProvider,
        IConversationHistoryProvider historyProvider,
        ITaoistConversationImageProvider imageProvider,
        ZenDesktop.Core.Localization.LocalizationService localization,
        ZenDesktop.Core.Characters.IPetCharacterPlugin plugin,
        IConversationAudioPlayer? audioPlayer = null,
        ConversationVoiceStore? voiceStore = null,
        ConversationImageStore? imageStore = null,
        ZenDesktop.Core.Persistence.PreferenceStore? preferences = null,
        TaoistImagePollingConfiguration? imagePollingConfiguration = null,
        Action<Action>? marshalToUi = null)
    {
        _textChatClient = textChatClient;
        _identityProvider = identityProvider;
        _historyProvider = historyProvider;
        _imageProvider = imageProvider;
        _localization = localization;
        _plugin = plugin;
        _audioPlayer = audioPlayer ?? new NullConversationAudioPlayer();
        _voiceStore = voiceStore ?? new ConversationVoiceStore();
        _imageStore = imageStore ?? new ConversationImageStore();
        _preferences = preferences ?? new ZenDesktop.Core.Persistence.PreferenceStore();
        _imagePollingConfiguration = imagePollingConfiguration ?? TaoistImagePollingConfiguration.Production;
        _marshalToUi = marshalToUi ?? (static action => action());
        _conversationCharacter = plugin.Character;
        _audioPlayer.Changed += (_, _) => Notify();
    }
    public event EventHandler? Changed;
    /// <summary>
    /// Raised by AppendServiceMessage only for the two membership quota-expired message keys.
    /// </summary>
    public event EventHandler<ZenDesktop.Core.Localization.L10nKey>? SubscriptionExpired;

    /// <summary>
    /// Only a real change is published to the shared activity state and refreshes the socket
    /// activity flag, so repeated assignments cost nothing.
    /// </summary>
    public bool IsReplying
    {
        get => _isReplying;
        private set
        {
            if (_isReplying == value) return;
            _isReplying = value;
            ConversationActivityState.Shared.SetReplying(value);
            SyncSocketActivity();
        }
    }
    /// <summary>
    /// Part of the input to SyncSocketActivity. Setting the same value again is a no-op.
    /// </summary>
    public bool IsAwaitingResponse
    {
        get => _isAwaitingResponse;
        private set
        {
            if (_isAwaitingResponse == value) return;
            _isAwaitingResponse = value;
            SyncSocketActivity();
        }
    }
    /// <summary>
    /// Recomputed by CancelImageTracking from the tracker count. It stays true while any response
    /// still has an image in progress.
    /// </summary>
    public bool IsGeneratingImage
    {
        get => _isGeneratingImage;
        private set
        {
            if (_isGeneratingImage == value) return;
            _isGeneratingImage = value;
            SyncSocketActivity();
        }
    }
    public bool IsLoadingHistory { get; private set; }
    public bool IsLoadingMoreHistory { get; private set; }
    public bool HistoryLoadFailed { get; private set; }
    public bool HasMoreHistory { get; private set; }
    /// <summary>
    /// Id of the message that was first before the last older page was prepended, usable as a
    /// scroll anchor. Live activity clears it.
    /// </summary>
    public Guid? HistoryPrependAnchorId { get; private set; }
    public bool ShowsConversationStarters { get; private set; }
    /// <summary>
    /// True once any message built from server history is present.
    /// </summary>
    public bool HasLoadedHistoryMessages => Messages.Any(message => message.Source == ConversationSource.History);
    public IConversationAudioPlayer AudioPlayer => _audioPlayer;
    public ZenDesktop.Core.Characters.IPetCharacterPlugin Plugin => _plugin;

    /// <summary>
    /// Every call gets a new PresentationId. A greeting is added only when the transcript is empty.
    /// With registersUse set, the call also counts one starter-board use for the device.
    /// </summary>
    public void BeginConversation(bool registersUse = false, string? deviceImei = null)
    {
        PresentationId = Guid.NewGuid();
        EnsureGreeting();
        if (!registersUse)
        {
            Notify();
            return;
        }

        RegisterStarterUse(deviceImei);
        Notify();
    }

    /// <summary>
    /// When signed out, any running load is cancelled. A forced refresh cancels the running load
    /// and forgets the loaded device, so LoadHistoryAsync fetches again. Its current time becomes
    /// the anchor before which live messages are replaced by server history.
    /// </summary>
    public void RequestHistoryIfAuthenticated(bool isAuthenticated, bool forceRefresh = false)
    {
        if (!isAuthenticated)
        {
            CancelHistoryLoad();
            Notify();
            return;
        }

        if (forceRefresh)
        {
            CancelHistoryLoad();
            _loadedHistoryDeviceImei = null;
        }

        // Without a forced refresh, a running initial or later-page load makes this call a no-op.
        if (_historyLoadCts is not null) return;
        var requestId = Guid.NewGuid();
        DateTimeOffset? refreshAfter = forceRefresh ? DateTimeOffset.Now : null;
        _historyRequestId = requestId;
        IsLoadingHistory = true;
        HistoryLoadFailed = false;
        var loadCts = new CancellationTokenSource();
        _historyLoadCts = loadCts;
        Notify();
        // Not awaited. The task clears the loading flags in its finally block only if its request
        // id is still the current one.
        _ = LoadHistoryAsync(requestId, refreshAfter, loadCts.Token);
    }

    /// <summary>
    /// Re-localizes only a transcript holding nothing but the greeting. The message keeps its id
    /// and timestamp.
    /// </summary>
    public void LanguageDidChange()
    {
        if (Messages.Count != 1 || Messages[0].Role != ConversationRole.ZenMaster || Messages[0].Source != ConversationSource.Greeting) return;
        var message = Messages[0];
        ReplaceMessages([new ConversationMessage(
            ConversationRole.ZenMaster,
            _localization[_plugin.Copy.InitialGreetingKey],
            message.Id,
            message.CreatedAt,
            source: ConversationSource.Greeting)]);
        Notify();
    }

    /// <summary>
    /// A repeated call for the current character does nothing. Otherwise the active reply and the
    /// history are discarded and a fresh greeting is shown. Starter visibility is recomputed
    /// without counting a use.
    /// </summary>
    public void CharacterDidChange(ZenDesktop.Core.Characters.PetCharacter character, string? deviceImei)
    {
        if (_conversationCharacter == character) return;
        _conversationCharacter = character;
        CancelActiveConversation();
        ResetHistoryState();
        ReplaceMessages([]);
        EnsureGreeting();
        RefreshConversationStarterVisibility(deviceImei);
        Notify();
    }

    /// <summary>
    /// Unlike a character change, no greeting is added. Starters stay unavailable until
    /// RegisterStarterUse or RefreshConversationStarterVisibility sets CanShowConversationStarters
    /// again.
    /// </summary>
    public void ClearForSignOut()
    {
        CancelActiveConversation();
        ResetHistoryState();
        ReplaceMessages([]);
        Draft = "";
        ShowsConversationStarters = false;
        CanShowConversationStarters = false;
        Notify();
    }

    public void PrepareForApplicationTermination()
    {
        CancelHistoryLoad();
        CancelActiveConversation();
    }

    /// <summary>
    /// Stops the current reply. When preservingImageGeneration is set, a response whose text
    /// already finished and which still has an image tracker is not added to the cancelled set. Its
    /// later image status events still apply and its polling survives. In every other case the
    /// response id is cancelled, so late socket events for it are dropped.
    /// </summary>
    public void CancelActiveConversation(
        bool preservingImageGeneration = false,
        bool preservingAudioPlayback = false)
    {
        if (_activeResponseId is { } responseId)
        {
            if (!preservingImageGeneration || !_imageGenerationTrackers.ContainsKey(responseId) || !IsResponseFinished(responseId))
            {
                lock (_socketEventGate)
                    _cancelledResponseIds.Add(responseId);
            }
            // A reply still streaming is closed and its audio marked failed. The bubble is then
            // removed if it is still empty.
            if (!IsResponseFinished(responseId))
            {
                FailActiveAudio(responseId);
                FinishResponse(responseId);
            }
            RemoveEmptyResponse(responseId);
        }
        // Clearing the request id makes the pending SendAsync catch and finally blocks see a
        // mismatch and skip their own cleanup.
        SetActiveRequestId(null);
        _activeResponseId = null;
        _activeAudioSession = null;
        _activeDeviceImei = null;
        if (!preservingImageGeneration) CancelImageGenerationTracking();
        // preservingAudioPlayback pauses playback so it can resume, instead of stopping it.
        if (preservingAudioPlayback) _audioPlayer.PauseIfPlaying();
        else _audioPlayer.Stop();
        IsReplying = false;
        IsAwaitingResponse = false;
        // The client cancellation is started but not awaited. Preserving image generation selects
        // CancelCurrentRequestAsync instead of CancelActiveRequestAsync.
        if (!preservingImageGeneration) _ = _textChatClient.CancelActiveRequestAsync();
        else _ = _textChatClient.CancelCurrentRequestAsync();
        Notify();
    }

    public void StopAudioPlayback() => _audioPlayer.Stop();

    public void PauseAudioPlayback() => _audioPlayer.PauseIfPlaying();

    /// <summary>
    /// A saved file is preferred. Without one, only the response that owns the active in-memory
    /// session can play. The PCM bytes and the finished flag are read together under the gate while
    /// callbacks may still be appending.
    /// </summary>
    public void ToggleAudioPlayback(Guid messageId)
    {
        var message = Messages.FirstOrDefault(item => item.Id == messageId);
        var attachment = message?.Audio;
        if (attachment is null || !attachment.IsPlayable) return;

        if (attachment.FilePath is not null)
        {
            _audioPlayer.ToggleFile(messageId, attachment.FilePath);
            return;
        }

        byte[] pcm;
        bool isFinished;
        lock (_socketEventGate)
        {
            var session = _activeAudioSession;
            if (session is null || session.MessageId != messageId) return;
            pcm = session.PcmBytes;
            isFinished = session.IsFinished;
        }
        _audioPlayer.ToggleMemory(messageId, pcm, isFinished);
    }

    /// <summary>
    /// Uses the same source choice as ToggleAudioPlayback: the saved file first, otherwise the
    /// in-memory session of the same response read under the gate.
    /// </summary>
    public void SeekAudioPlayback(Guid messageId, TimeSpan time)
    {
        var message = Messages.FirstOrDefault(item => item.Id == messageId);
        var attachment = message?.Audio;
        if (attachment is null || !attachment.IsPlayable) return;

        if (attachment.FilePath is not null)
        {
            _audioPlayer.SeekFile(messageId, attachment.FilePath, time);
            return;
        }

        byte[] pcm;
        bool isFinished;
        lock (_socketEventGate)
        {
            var session = _activeAudioSession;
            if (session is null || session.MessageId != messageId) return;
            pcm = session.PcmBytes;
            isFinished = session.IsFinished;
        }
        _audioPlayer.SeekMemory(messageId, pcm, isFinished, time);
    }

    /// <summary>
    /// Only messages with an audio attachment have collapsible text. Others are ignored.
    /// </summary>
    public void ToggleMessageText(Guid messageId)
    {
        var message = Messages.FirstOrDefault(item => item.Id == messageId);
        if (message?.Audio is null) return;
        message.Audio.IsTextExpanded = !message.Audio.IsTextExpanded;
        Notify();
    }

    public bool IsAudioPlaying(Guid messageId) => _audioPlayer.MessageId == messageId && _audioPlayer.IsPlaying;

    public bool IsAudioPaused(Guid messageId) => _audioPlayer.MessageId == messageId && _audioPlayer.IsPaused;

    /// <summary>
    /// Zero for any message other than the one the player currently holds.
    /// </summary>
    public TimeSpan AudioProgress(Guid messageId) =>
        _audioPlayer.MessageId == messageId ? _audioPlayer.Progress : TimeSpan.Zero;

    /// <summary>
    /// Requires a finished first page (device and snapshot set), no running load, no reply in
    /// progress, and more history reported. It also requires two seconds since the last accepted
    /// call. For example, calls at t and t+1.5s start only one load.
    /// </summary>
    public void LoadMoreHistory()
    {
        if (_historyLoadCts is not null || IsLoadingHistory || IsLoadingMoreHistory ||
            IsReplying || !HasMoreHistory || _loadedHistoryDeviceImei is not { } deviceImei ||
            _historySnapshotDate is not { } snapshotDate || DateTimeOffset.Now - _lastHistoryLoadMoreAt < TimeSpan.FromSeconds(2))
            return;
        _lastHistoryLoadMoreAt = DateTimeOffset.Now;
        var requestId = Guid.NewGuid();
        // _historyPage advances only when the page merges, so a failed attempt retries the same
        // page next time.
        var page = _historyPage + 1;
        _historyRequestId = requestId;
        IsLoadingMoreHistory = true;
        HistoryLoadFailed = false;
        var loadCts = new CancellationTokenSource();
        _historyLoadCts = loadCts;
        Notify();
        _ = LoadMoreHistoryAsync(requestId, deviceImei, snapshotDate, page, loadCts.Token);
    }

    /// <summary>
    /// Adds the user bubble and an empty streaming reply bubble before any await. ApplySocketEvent
    /// drops events whose response id has no bubble, so the placeholder must exist first.
    /// </summary>
    public async Task SendAsync(string rawText)
    {
        var text = rawText.Trim();
        // Text that is empty after trimming, or a locked interaction, sends nothing and leaves the
        // transcript unchanged.
        if (text.Length == 0 || IsInteractionLocked) return;

        ShowsConversationStarters = false;
        AppendMessage(new ConversationMessage(ConversationRole.User, text, source: ConversationSource.Live));
        HistoryPrependAnchorId = null;
        RecalculateTimestampVisibility();
        var requestId = Guid.NewGuid();
        // Every later branch compares against this id, so a send that was cancelled or replaced
        // leaves the shared state alone.
        SetActiveRequestId(requestId);
        _audioPlayer.Stop();
        _activeAudioSession = null;
        _activeDeviceImei = null;
        IsReplying = true;
        IsAwaitingResponse = true;
        var responseId = Guid.NewGuid();
        _activeResponseId = responseId;
        EnsureResponseMessage(responseId);
        Notify();

        try
        {
            var deviceImei = await _identityProvider.CurrentTextChatDeviceImeiAsync().ConfigureAwait(true);
            // Without a device the placeholder is closed and removed, and a service message
            // explains that the character is unavailable.
            if (deviceImei is null)
            {
                if (_activeRequestId != requestId) return;
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                AppendServiceMessage(ZenDesktop.Core.Localization.L10nKey.ChatCharacterUnavailable);
                return;
            }
            _activeDeviceImei = deviceImei;
            // Recorded per response, so image generation can still use the device after
            // _activeDeviceImei is cleared.
            _responseDeviceImeis[responseId] = deviceImei;
            try
            {
                // Each socket event is tagged with this response id. No token is passed: stopping
                // goes through the client cancel calls in CancelActiveConversation.
                await _textChatClient.SendTextAsync(text, deviceImei, socketEvent => MarshalEventAsync(socketEvent, responseId), CancellationToken.None).ConfigureAwait(true);
                // On normal completion, a reply that produced no text, audio or image is dropped
                // from the transcript.
                RemoveEmptyResponse(responseId);
            }
            catch (OperationCanceledException)
            {
                // If another path already cancelled or finished this response, it also did the
                // cleanup, so nothing is repeated here.
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
            }
            catch (TextChatSocketException error)
            {
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                // Socket errors carry their own localized key. The quota-expired keys also raise
                // SubscriptionExpired through AppendServiceMessage.
                AppendServiceMessage(error.MessageKey);
            }
            catch (Exception)
            {
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                AppendServiceMessage(ZenDesktop.Core.Localization.L10nKey.ChatConnectionError);
            }
        }
        finally
        {
            // Only the send that is still current resets the flags. A newer send owns them
            // otherwise.
            if (_activeRequestId == requestId)
            {
                SetActiveRequestId(null);
                _activeResponseId = null;
                IsReplying = false;
                IsAwaitingResponse = false;
            }
            // The device mapping stays while an image tracker needs it, and CancelImageTracking
            // removes it later.
            if (!_imageGenerationTrackers.ContainsKey(responseId))
                _responseDeviceImeis.Remove(responseId);
            Notify();
        }
    }

    /// <summary>
    /// Checks the lock every 100 ms and sends once interaction is free. SendAsync still re-checks
    /// the lock itself.
    /// </summary>
    public async Task SendWhenAvailableAsync(string rawText)
    {
        while (IsInteractionLocked)
        {
            try
            {
                await Task.Delay(100).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        await SendAsync(rawText).ConfigureAwait(true);
    }

    /// <summary>
    /// Follows the SendAsync flow. The user bubble starts with the recognizing text and is later
    /// replaced by the transcription, or by the failure text.
    /// </summary>
    public async Task SendVoiceAsync(byte[] mp3Data)
    {
        // An empty recording or a locked interaction sends nothing.
        if (mp3Data.Length == 0 || IsInteractionLocked) return;

        ShowsConversationStarters = false;
        var voiceInputMessageId = Guid.NewGuid();
        AppendMessage(new ConversationMessage(ConversationRole.User, _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognizing], voiceInputMessageId, source: ConversationSource.Live));
        HistoryPrependAnchorId = null;
        RecalculateTimestampVisibility();
        var requestId = Guid.NewGuid();
        SetActiveRequestId(requestId);
        _audioPlayer.Stop();
        _activeAudioSession = null;
        _activeDeviceImei = null;
        IsReplying = true;
        IsAwaitingResponse = true;
        var responseId = Guid.NewGuid();
        _activeResponseId = responseId;
        EnsureResponseMessage(responseId);
        Notify();

        try
        {
            var deviceImei = await _identityProvider.CurrentTextChatDeviceImeiAsync().ConfigureAwait(true);
            if (deviceImei is null)
            {
                if (_activeRequestId != requestId) return;
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                // The user bubble must not keep saying it is recognizing, so it is switched to the
                // failure text before the service message.
                UpdateVoiceInputMessage(voiceInputMessageId, _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognitionFailed]);
                AppendServiceMessage(ZenDesktop.Core.Localization.L10nKey.ChatCharacterUnavailable);
                return;
            }
            _activeDeviceImei = deviceImei;
            _responseDeviceImeis[responseId] = deviceImei;
            try
            {
                // The voice bubble id travels with each event, so Transcription and Finished can
                // update the user's bubble.
                await _textChatClient.SendVoiceAsync(mp3Data, deviceImei, socketEvent => MarshalEventAsync(socketEvent, responseId, voiceInputMessageId), CancellationToken.None).ConfigureAwait(true);
                RemoveEmptyResponse(responseId);
            }
            catch (OperationCanceledException)
            {
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
            }
            catch (TextChatSocketException error)
            {
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                UpdateVoiceInputMessage(voiceInputMessageId, _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognitionFailed]);
                AppendServiceMessage(error.MessageKey);
            }
            catch (Exception)
            {
                if (_activeRequestId != requestId || IsResponseFinished(responseId)) return;
                FailActiveAudio(responseId);
                FinishResponse(responseId);
                RemoveEmptyResponse(responseId);
                UpdateVoiceInputMessage(voiceInputMessageId, _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognitionFailed]);
                AppendServiceMessage(ZenDesktop.Core.Localization.L10nKey.ChatConnectionError);
            }
        }
        finally
        {
            if (_activeRequestId == requestId)
            {
                SetActiveRequestId(null);
                _activeResponseId = null;
                IsReplying = false;
                IsAwaitingResponse = false;
            }
            if (!_imageGenerationTrackers.ContainsKey(responseId))
                _responseDeviceImeis.Remove(responseId);
            Notify();
        }
    }

    public void DismissConversationStarters()
    {
        ShowsConversationStarters = false;
        Notify();
    }

    public void ShowConversationStarters()
    {
        if (!CanShowConversationStarters) return;
        ShowsConversationStarters = true;
        Notify();
    }

    /// <summary>
    /// When no key can be built, the board is always shown and nothing is counted. Otherwise, for
    /// example, a stored count of 9 shows the board and stores 10. At 10 the board stays hidden and
    /// the count stops growing.
    /// </summary>
    private void RegisterStarterUse(string? deviceImei)
    {
        var key = ZenDesktop.Core.Persistence.ImeiScopedStorage.PreferenceKey(StarterUseKeyPrefix, deviceImei);
        if (key is null)
        {
            CanShowConversationStarters = true;
            ShowsConversationStarters = true;
            return;
        }
        var currentCount = _preferences.GetInt(key);
        var shouldShowBoard = currentCount < StarterUseLimit;
        CanShowConversationStarters = true;
        ShowsConversationStarters = shouldShowBoard;
        if (shouldShowBoard) _preferences.SetInt(key, currentCount + 1);
    }

    /// <summary>
    /// Applies the same threshold as RegisterStarterUse but never increments, so a character change
    /// does not use up a showing.
    /// </summary>
    private void RefreshConversationStarterVisibility(string? deviceImei)
    {
        var key = ZenDesktop.Core.Persistence.ImeiScopedStorage.PreferenceKey(StarterUseKeyPrefix, deviceImei);
        if (key is null)
        {
            CanShowConversationStarters = true;
            ShowsConversationStarters = true;
            return;
        }
        CanShowConversationStarters = true;
        ShowsConversationStarters = _preferences.GetInt(key) < StarterUseLimit;
    }

    /// <summary>
    /// Audio and TextFragment events are applied at once on the caller's thread under the gate,
    /// avoiding a UI hop per chunk. Other events are posted through _marshalToUi. The returned task
    /// completes once the event is applied, or carries its exception.
    /// RunContinuationsAsynchronously keeps the client's awaiting code from running inside the UI
    /// action.
    /// </summary>
    private Task MarshalEventAsync(TextChatSocketEvent socketEvent, Guid responseId, Guid? voiceInputMessageId = null)
    {
        if (socketEvent is TextChatSocketEvent.Audio or TextChatSocketEvent.TextFragment)
        {
            ApplySocketEvent(socketEvent, responseId, voiceInputMessageId);
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _marshalToUi(() =>
        {
            try
            {
                ApplySocketEvent(socketEvent, responseId, voiceInputMessageId);
                completion.SetResult();
            }
            catch (Exception error)
            {
                completion.SetException(error);
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// Drops events for responses cancelled by CancelActiveConversation or whose bubble is gone,
    /// for example after RemoveEmptyResponse. The check and the update happen under one lock, so a
    /// cancellation cannot slip in between.
    /// </summary>
    private void ApplySocketEvent(TextChatSocketEvent socketEvent, Guid responseId, Guid? voiceInputMessageId)
    {
        lock (_socketEventGate)
        {
            if (_cancelledResponseIds.Contains(responseId) || Messages.All(message => message.Id != responseId))
                return;
            ConsumeSocketEvent(socketEvent, responseId, voiceInputMessageId);
        }
    }

    private void ConsumeSocketEvent(TextChatSocketEvent socketEvent, Guid responseId, Guid? voiceInputMessageId)
    {
        // Changed fires after every event except text and audio chunks that report no visible
        // change. This keeps streaming from raising it per chunk.
        var shouldNotify = true;
        switch (socketEvent)
        {
            case TextChatSocketEvent.Transcription transcription:
                if (voiceInputMessageId is { } voiceInputId) UpdateVoiceInputMessage(voiceInputId, transcription.Text);
                break;
            // The reply has begun. An audio session is prepared if none exists, so audio chunks
            // and the chat item id have somewhere to go.
            case TextChatSocketEvent.Started:
                IsAwaitingResponse = false;
                EnsureResponseMessage(responseId);
                if (_activeAudioSession is null)
                {
                    _activeAudioSession = new TtsPcmStreamSession(responseId);
                }
                break;
            case TextChatSocketEvent.TextFragment fragment:
                shouldNotify = ApplyIncomingText(fragment, responseId);
                break;
            case TextChatSocketEvent.Audio audio:
                shouldNotify = ApplyIncomingAudio(audio, responseId);
                break;
            // Binds the server item id to the bubble. An image already marked Ready is saved again
            // with that id. The audio session takes the id too, for when the voice is saved.
            case TextChatSocketEvent.ChatItemId chatItemId:
                if (FindMessage(responseId) is { } chatMessage)
                {
                    chatMessage.ServerItemId = chatItemId.Value;
                    PersistReadyImageAssociation(responseId, chatItemId.Value);
                }
                if (_activeAudioSession is null) _activeAudioSession = new TtsPcmStreamSession(responseId);
                // A session that belongs to another response is left untouched.
                if (_activeAudioSession.MessageId == responseId)
                    _activeAudioSession.SetChatItemId(chatItemId.Value);
                break;
            case TextChatSocketEvent.TaoistImageGeneration generation:
                ConsumeImageGenerationStatus(generation.Kind, generation.Method, responseId);
                break;
            case TextChatSocketEvent.Finished:
                IsAwaitingResponse = false;
                IsReplying = false;
                // If no transcription replaced the recognizing text by the time the reply ends,
                // recognition is reported as failed.
                if (voiceInputMessageId is { } finishedVoiceInputId && FindMessage(finishedVoiceInputId)?.Text == _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognizing])
                    UpdateVoiceInputMessage(finishedVoiceInputId, _localization[ZenDesktop.Core.Localization.L10nKey.VoiceRecognitionFailed]);
                EnsureResponseMessage(responseId);
                // Only the first Finished for a bubble that is still streaming ends streaming,
                // lets image polling start, and finalizes the audio. Repeated Finished events do
                // nothing.
                if (FindMessage(responseId) is { IsStreaming: true } finishedMessage)
                {
                    finishedMessage.IsStreaming = false;
                    MarkImageReplyStopped(responseId);
                    FinalizeAudio(responseId);
                }
                break;
            // Once the session is finished and holds data, the audio is saved again with the
            // session's current chat item id.
            case TextChatSocketEvent.Drained:
                if (_activeAudioSession is { } drainedSession
                    && drainedSession.MessageId == responseId
                    && drainedSession.IsFinished
                    && drainedSession.Pcm.Length > 0)
                    PersistAudio(responseId, drainedSession);
                break;
        }
        if (shouldNotify) Notify();
    }

    /// <summary>
    /// Returns true only for the first non-empty fragment, so Changed fires when typing starts
    /// rather than per fragment. For example, "" plus "Hel" returns true, and "Hel" plus "lo"
    /// returns false.
    /// </summary>
    private bool ApplyIncomingText(TextChatSocketEvent.TextFragment fragment, Guid responseId)
    {
        IsAwaitingResponse = false;
        EnsureResponseMessage(responseId);
        // Fragments for a bubble that is no longer streaming, and empty fragments, change nothing.
        if (FindMessage(responseId) is not { IsStreaming: true } message || fragment.Fragment.Length == 0) return false;
        var shouldStartTyping = string.IsNullOrEmpty(message.Text);
        message.Text += fragment.Fragment;
        HistoryPrependAnchorId = null;
        return shouldStartTyping;
    }

    /// <summary>
    /// Returns true when the attachment is created or its state changes. Duration updates alone
    /// stay silent. Each chunk that added bytes is passed on to the player either way.
    /// </summary>
    private bool ApplyIncomingAudio(TextChatSocketEvent.Audio audio, Guid responseId)
    {
        IsAwaitingResponse = false;
        EnsureResponseMessage(responseId);
        if (_activeAudioSession is null) _activeAudioSession = new TtsPcmStreamSession(responseId);
        if (_activeAudioSession.MessageId != responseId) return false;
        var previousBytes = _activeAudioSession.Pcm.Length;
        _activeAudioSession.Append(audio.Pcm);
        // A chunk that added no bytes to the session is ignored entirely.
        if (_activeAudioSession.Pcm.Length <= previousBytes) return false;
        if (FindMessage(responseId) is not { } message) return false;
        // Complete is kept if the attachment already had it or the session is finished, so a late
        // chunk cannot move the state back.
        var isComplete = message.Audio?.State == ConversationAudioState.Complete || _activeAudioSession.IsFinished;
        // The state moves from Receiving to Ready once the buffer is playable, then to Complete.
        // Complete never goes back.
        var state = isComplete
            ? ConversationAudioState.Complete
            : (_activeAudioSession.IsPlayable ? ConversationAudioState.Ready : ConversationAudioState.Receiving);
        var didCreateAttachment = message.Audio is null;
        var attachment = message.Audio ??= new ConversationAudioAttachment();
        var didChange = didCreateAttachment || attachment.State != state;
        attachment.State = state;
        attachment.Duration = _activeAudioSession.Duration;
        _audioPlayer.AppendMemoryChunk(responseId, audio.Pcm, isComplete);
        return didChange;
    }

    /// <summary>
    /// Applies one image status for a response. Started is ignored once the image is Ready or
    /// Failed, or when no device is known. Succeeded only marks a tracker of the same kind. Failed
    /// applies when either the tracker or the attachment has that kind.
    /// </summary>
    private void ConsumeImageGenerationStatus(
        TaoistConversationImageKind kind,
        TaoistImageGenerationMethod method,
        Guid responseId)
    {
        if (FindMessage(responseId) is not { } message)
            return;

        switch (method)
        {
            case TaoistImageGenerationMethod.Started:
                var currentState = message.Image?.State;
                if (currentState is ConversationImageState.Ready or ConversationImageState.Failed
                    || (_responseDeviceImeis.GetValueOrDefault(responseId) ?? _activeDeviceImei) is not { } deviceImei)
                    return;
                // A repeated Started of the same kind keeps the tracker and its generation id, so
                // a running poller continues. A new kind replaces the tracker and cancels the old
                // poller. hasStop is true when the reply already stopped streaming.
                if (!_imageGenerationTrackers.TryGetValue(responseId, out var existingTracker) || existingTracker.Kind != kind)
                {
                    CancelImagePolling(responseId);
                    _imageGenerationTrackers[responseId] = new ImageGenerationTracker(
                        Guid.NewGuid(),
                        kind,
                        deviceImei,
                        hasStop: !message.IsStreaming);
                }
                IsGeneratingImage = true;
                // The attachment is always reset to Generating, which clears any earlier image
                // information on the bubble.
                message.Image = new ConversationImageAttachment
                {
                    Kind = kind,
                    State = ConversationImageState.Generating,
                };
                StartImagePollingIfReady(responseId);
                break;
            case TaoistImageGenerationMethod.Succeeded:
                if (!_imageGenerationTrackers.TryGetValue(responseId, out var succeededTracker) || succeededTracker.Kind != kind)
                    return;
                succeededTracker.HasSucceeded = true;
                StartImagePollingIfReady(responseId);
                break;
            case TaoistImageGenerationMethod.Failed:
                if (_imageGenerationTrackers.GetValueOrDefault(responseId)?.Kind == kind || message.Image?.Kind == kind)
                    FailImageGeneration(responseId, kind);
                break;
        }
    }

    /// <summary>
    /// Called when the reply stops streaming. This is the moment that lets polling begin for a
    /// tracked image.
    /// </summary>
    private void MarkImageReplyStopped(Guid responseId)
    {
        if (!_imageGenerationTrackers.TryGetValue(responseId, out var tracker))
            return;
        tracker.HasStop = true;
        StartImagePollingIfReady(responseId);
    }

    /// <summary>
    /// Starts at most one poller per response, and only once the reply has stopped. Success is not
    /// required to start, because the poller waits for it before accepting a result.
    /// </summary>
    private void StartImagePollingIfReady(Guid responseId)
    {
        if (_imagePollingTasks.ContainsKey(responseId) || !_imageGenerationTrackers.TryGetValue(responseId, out var tracker) || !tracker.HasStop)
            return;
        var generationId = tracker.GenerationId;
        var cancellationSource = new CancellationTokenSource();
        _imagePollingTasks[responseId] = cancellationSource;
        _ = PollImageAsync(responseId, generationId, cancellationSource.Token);
    }

    /// <summary>
    /// Waits InitialDelay, then polls until a deadline of now plus Timeout. Each round re-reads the
    /// tracker and stops if it is gone or was replaced with a new generation id. Cancellation at
    /// any await ends the loop silently.
    /// </summary>
    private async Task PollImageAsync(Guid responseId, Guid generationId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_imagePollingConfiguration.InitialDelay, cancellationToken).ConfigureAwait(true);
            var deadline = DateTimeOffset.Now + _imagePollingConfiguration.Timeout;
            while (!cancellationToken.IsCancellationRequested)
            {
                ImageGenerationTracker? tracker = null;
                _marshalToUi(() => _imageGenerationTrackers.TryGetValue(responseId, out tracker));
                if (tracker is null || tracker.GenerationId != generationId)
                    return;
                // Captured before the fetch, so a URL fetched before the server reported success
                // is never accepted, even if success arrives during the fetch.
                var queryStartedAfterSuccess = tracker.HasSucceeded;
                TaoistConversationImageInfo info;
                try
                {
                    info = await _imageProvider.FetchTaoistConversationImageAsync(
                        tracker.Kind,
                        tracker.DeviceImei,
                        cancellationToken).ConfigureAwait(true);
                }
                catch
                {
                    // Any exception from the fetch, including cancellation, becomes empty info.
                    // Cancellation then ends the loop at the next loop check or delay.
                    info = new TaoistConversationImageInfo();
                }

                var accepted = false;
                _marshalToUi(() =>
                {
                    // The tracker is checked again on the UI side, because it may have been
                    // replaced or removed while the fetch was in flight.
                    if (queryStartedAfterSuccess && info.NormalizedImageUrl is not null
                        && _imageGenerationTrackers.TryGetValue(responseId, out var currentTracker)
                        && currentTracker.GenerationId == generationId && currentTracker.HasSucceeded)
                    {
                        accepted = true;
                        CompleteImageGenerationAsync(responseId, currentTracker, info);
                    }
                });
                if (accepted) return;

                var remaining = deadline - DateTimeOffset.Now;
                // After the deadline the bubble is marked failed and tracking ends.
                if (remaining <= TimeSpan.Zero)
                {
                    _marshalToUi(() => FailImageGeneration(responseId, tracker.Kind));
                    return;
                }
                // The wait is clamped between 10 ms and the time left. For example, an interval of
                // 5 ms becomes 10 ms. An interval of 1 s with 300 ms left waits 300 ms, and one
                // more fetch follows before the failure.
                var delay = _imagePollingConfiguration.PollInterval;
                if (delay < TimeSpan.FromMilliseconds(10)) delay = TimeSpan.FromMilliseconds(10);
                if (delay > remaining) delay = remaining;
                await Task.Delay(delay, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task. If the bubble is gone, tracking is
    /// simply dropped.
    /// </summary>
    private Task CompleteImageGenerationAsync(
        Guid responseId,
        ImageGenerationTracker tracker,
        TaoistConversationImageInfo info)
    {
        var message = FindMessage(responseId);
        if (message is null)
        {
            CancelImageTracking(responseId);
            Notify();
            return Task.CompletedTask;
        }

        try
        {
            // The image is saved with whatever server item id the bubble has at this point.
            // PersistReadyImageAssociation saves it again when the id arrives later.
            _imageStore.Save(
                tracker.Kind,
                info,
                tracker.DeviceImei,
                message.ServerItemId,
                responseId.ToString(),
                message.Text,
                message.CreatedAt);
        }
        catch (Exception)
        {
            // An image that cannot be kept for history fails on the bubble, so tracking ends.
            FailImageGeneration(responseId, tracker.Kind);
            return Task.CompletedTask;
        }
        // Checked again after the save, so a tracker replaced in the meantime does not get this
        // result applied to the bubble.
        if (!_imageGenerationTrackers.TryGetValue(responseId, out var currentTracker)
            || currentTracker.GenerationId != tracker.GenerationId
            || FindMessage(responseId) is not { } currentMessage)
        {
            return Task.CompletedTask;
        }

        currentMessage.Image = new ConversationImageAttachment
        {
            Kind = tracker.Kind,
            State = ConversationImageState.Ready,
            Info = info,
        };
        CancelImageTracking(responseId);
        Notify();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lets an image that became Ready before its ChatItemId event be saved with the server id.
    /// Save errors are ignored, because the bubble already shows the image.
    /// </summary>
    private void PersistReadyImageAssociation(Guid responseId, string chatItemId)
    {
        if (FindMessage(responseId)?.Image is not { State: ConversationImageState.Ready } image || image.Info is null ||
            (_responseDeviceImeis.GetValueOrDefault(responseId) ?? _activeDeviceImei) is not { } deviceImei)
            return;
        try
        {
            _imageStore.Save(image.Kind, image.Info, deviceImei, chatItemId, responseId.ToString(), FindMessage(responseId)!.Text, FindMessage(responseId)!.CreatedAt);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Marks the bubble Failed when it still exists. Tracking is cleared either way.
    /// </summary>
    private void FailImageGeneration(Guid responseId, TaoistConversationImageKind kind)
    {
        if (FindMessage(responseId) is { } message)
            message.Image = new ConversationImageAttachment { Kind = kind, State = ConversationImageState.Failed };
        CancelImageTracking(responseId);
        Notify();
    }

    /// <summary>
    /// A response without a poller is a no-op, so this is safe to call before creating a new
    /// tracker.
    /// </summary>
    private void CancelImagePolling(Guid responseId)
    {
        if (!_imagePollingTasks.Remove(responseId, out var cancellationSource)) return;
        cancellationSource.Cancel();
        cancellationSource.Dispose();
    }

    /// <summary>
    /// IsGeneratingImage stays true while other responses still have trackers.
    /// </summary>
    private void CancelImageTracking(Guid responseId)
    {
        CancelImagePolling(responseId);
        _imageGenerationTrackers.Remove(responseId);
        _responseDeviceImeis.Remove(responseId);
        IsGeneratingImage = _imageGenerationTrackers.Count > 0;
    }

    /// <summary>
    /// Cancels every poller and forgets every tracker and recorded device at once.
    /// </summary>
    private void CancelImageGenerationTracking()
    {
        foreach (var cancellationSource in _imagePollingTasks.Values)
        {
            cancellationSource.Cancel();
            cancellationSource.Dispose();
        }
        _imagePollingTasks.Clear();
        _imageGenerationTrackers.Clear();
        _responseDeviceImeis.Clear();
        IsGeneratingImage = false;
    }

    /// <summary>
    /// Empty text is ignored, so an empty transcription leaves the recognizing text, which Finished
    /// later turns into failure text.
    /// </summary>
    private void UpdateVoiceInputMessage(Guid id, string text)
    {
        if (text.Length == 0 || FindMessage(id) is not { } message) return;
        message.Text = text;
        HistoryPrependAnchorId = null;
    }

    /// <summary>
    /// Marks the session finished and rebuilds the attachment as Complete, keeping any saved file
    /// path and the text expansion. The full PCM is handed to the player as final, then saved.
    /// </summary>
    private void FinalizeAudio(Guid responseId)
    {
        if (_activeAudioSession is not { } session || session.MessageId != responseId) return;
        session.Finish();
        if (session.Pcm.Length == 0 || FindMessage(responseId) is not { } message) return;
        message.Audio = new ConversationAudioAttachment
        {
            State = ConversationAudioState.Complete,
            Duration = session.Duration,
            FilePath = message.Audio?.FilePath,
            IsTextExpanded = message.Audio?.IsTextExpanded == true,
        };
        _audioPlayer.AppendMemory(responseId, session.PcmBytes, isFinal: true);
        PersistAudio(responseId, session);
    }

    /// <summary>
    /// Needs _activeDeviceImei. Cancellation and new sends clear it, so a stale session is not
    /// saved under the wrong device. A save failure marks the attachment Failed instead of
    /// throwing.
    /// </summary>
    private void PersistAudio(Guid responseId, TtsPcmStreamSession session)
    {
        if (FindMessage(responseId) is not { } message || session.Pcm.Length == 0 || _activeDeviceImei is not { } deviceImei) return;
        try
        {
            var record = _voiceStore.Save(
                session.PcmBytes,
                deviceImei,
                session.ChatItemId,
                responseId.ToString(),
                message.Text,
                session.CreatedAt);
            if (FindMessage(responseId) is { } updatedMessage)
            {
                updatedMessage.Audio ??= new ConversationAudioAttachment();
                updatedMessage.Audio.FilePath = record.FilePath;
                updatedMessage.Audio.Duration = record.Duration;
                updatedMessage.Audio.State = ConversationAudioState.Complete;
            }
        }
        catch (Exception)
        {
            if (FindMessage(responseId)?.Audio is { } attachment) attachment.State = ConversationAudioState.Failed;
        }
    }

    /// <summary>
    /// Runs under the gate, so the callback thread cannot append to the session while it is being
    /// dropped.
    /// </summary>
    private void FailActiveAudio(Guid responseId)
    {
        lock (_socketEventGate)
        {
            _audioPlayer.Stop();
            _activeAudioSession = null;
            if (FindMessage(responseId)?.Audio is { } attachment) attachment.State = ConversationAudioState.Failed;
        }
    }

    /// <summary>
    /// Idempotent. It creates the empty streaming ZenMaster bubble only when no message has this
    /// id.
    /// </summary>
    private void EnsureResponseMessage(Guid id)
    {
        if (FindMessage(id) is not null) return;
        AppendMessage(new ConversationMessage(
            ConversationRole.ZenMaster,
            "",
            id,
            isStreaming: true,
            source: ConversationSource.Live));
    }

    private void FinishResponse(Guid id)
    {
        if (FindMessage(id) is { } message) message.IsStreaming = false;
    }

    /// <summary>
    /// Also false when the message no longer exists, so callers treat a removed bubble as not
    /// finished.
    /// </summary>
    private bool IsResponseFinished(Guid id) => FindMessage(id) is { IsStreaming: false };

    /// <summary>
    /// Removes the bubble only when it has no text, audio or image. The list is replaced only if
    /// something was removed.
    /// </summary>
    private void RemoveEmptyResponse(Guid id)
    {
        var filtered = Messages.Where(message => message.Id != id || message.Text.Length > 0 || message.Audio is not null || message.Image is not null).ToArray();
        if (filtered.Length != Messages.Count) ReplaceMessages(filtered);
    }

    /// <summary>
    /// Appends a plain localized ZenMaster message. The two quota-expired keys also notify
    /// SubscriptionExpired listeners.
    /// </summary>
    private void AppendServiceMessage(ZenDesktop.Core.Localization.L10nKey key)
    {
        AppendMessage(new ConversationMessage(ConversationRole.ZenMaster, _localization[key]));
        if (key is ZenDesktop.Core.Localization.L10nKey.MembershipFreeQuotaExpiredMessage or ZenDesktop.Core.Localization.L10nKey.MembershipRechargeQuotaExpiredMessage)
            SubscriptionExpired?.Invoke(this, key);
    }

    /// <summary>
    /// Fetches page 1 with a fresh snapshot time. If the device's first page is already merged, it
    /// returns at once. The local stores are queried before the staleness check, and their results
    /// are discarded if the load became stale.
    /// </summary>
    private async Task LoadHistoryAsync(Guid requestId, DateTimeOffset? replacesLiveMessagesBefore, CancellationToken cancellationToken)
    {
        try
        {
            var deviceImei = await _identityProvider.CurrentTextChatDeviceImeiAsync(cancellationToken).ConfigureAwait(true);
            if (deviceImei is null)
            {
                if (_historyRequestId == requestId) HistoryLoadFailed = true;
                return;
            }
            if (_loadedHistoryDeviceImei == deviceImei) return;

            var snapshotDate = DateTimeOffset.Now;
            var page = await _historyProvider.FetchConversationHistoryAsync(
                deviceImei,
                snapshotDate,
                1,
                HistoryPageSize,
                cancellationToken).ConfigureAwait(true);
            var voiceRecords = _voiceStore.Records(page.History, deviceImei);
            var imageRecords = _imageStore.Records(page.History, deviceImei);
            // A cancelled or superseded load must not touch the transcript, even though its fetch
            // succeeded.
            if (cancellationToken.IsCancellationRequested || _historyRequestId != requestId) return;
            foreach (var record in voiceRecords) _historyVoiceRecords[record.Key] = record.Value;
            foreach (var record in imageRecords) _historyImageRecords[record.Key] = record.Value;
            MergeInitialHistory(page.History, page.TotalCount, replacesLiveMessagesBefore);
            _loadedHistoryDeviceImei = deviceImei;
            _historySnapshotDate = snapshotDate;
            _historyPage = 1;
            HistoryLoadFailed = false;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the flags are left as CancelHistoryLoad or the newer load set them.
            return;
        }
        catch (Exception)
        {
            if (_historyRequestId == requestId) HistoryLoadFailed = true;
        }
        finally
        {
            // Only the current load clears the slot and the loading flag. An older task's finally
            // leaves a newer load untouched.
            if (_historyRequestId == requestId)
            {
                _historyRequestId = null;
                _historyLoadCts?.Dispose();
                _historyLoadCts = null;
                IsLoadingHistory = false;
                Notify();
            }
        }
    }

    /// <summary>
    /// Rebuilds the transcript from the first page. Server items are reversed, so the page's last
    /// item comes first. With a refresh anchor, ZenMaster bubbles with audio created before the
    /// anchor may take the place of the matching server reply, keeping their audio and their
    /// object. Live messages after the anchor, or all live messages without one, follow the
    /// history. A greeting is re-added only if nothing remains.
    /// </summary>
    private void MergeInitialHistory(IReadOnlyList<ChatHistoryItem> items, int? totalCount, DateTimeOffset? replacesLiveMessagesBefore)
    {
        _loadedHistoryItemIds.Clear();
        foreach (var item in items) _loadedHistoryItemIds.Add(item.Id);
        // Without an anchor this list is empty, so no bubble is reused.
        var unassociatedVoiceMessages = Messages
            .Where(message => replacesLiveMessagesBefore is { } anchor
                && message.Source is ConversationSource.Live or ConversationSource.History
                && message.Role == ConversationRole.ZenMaster
                && message.CreatedAt < anchor
                && message.Audio is not null)
            .ToList();
        var loaded = new List<ConversationMessage>();
        foreach (var item in items.Reverse())
        {
            var itemMessages = MessagesFrom(item).ToList();
            var voiceIndex = MatchingVoiceMessageIndex(item, unassociatedVoiceMessages);
            var assistantIndex = itemMessages.FindIndex(message => message.Role == ConversationRole.ZenMaster);
            if (voiceIndex is { } matchedVoiceIndex && assistantIndex >= 0)
            {
                var voiceMessage = unassociatedVoiceMessages[matchedVoiceIndex];
                unassociatedVoiceMessages.RemoveAt(matchedVoiceIndex);
                voiceMessage.ServerItemId = item.Id;
                // The reused bubble gets the server item id and takes the place of the freshly
                // built assistant message.
                itemMessages[assistantIndex] = voiceMessage;
            }
            loaded.AddRange(itemMessages);
        }
        var preservedLiveMessages = Messages
            .Where(message => message.Source == ConversationSource.Live
                              && (replacesLiveMessagesBefore is not { } anchor
                                  || message.CreatedAt >= anchor))
            .ToArray();
        ReplaceMessages([.. loaded, .. preservedLiveMessages]);
        UpdateHasMoreHistory(items.Count, totalCount);
        RecalculateTimestampVisibility();
        EnsureGreeting();
    }

    /// <summary>
    /// An exact server item id match wins. Otherwise candidates whose text fingerprint matches are
    /// kept, dropping any more than 10 minutes from the parsed server time. The one nearest in time
    /// wins. Without a date the first match wins.
    /// </summary>
    private static int? MatchingVoiceMessageIndex(ChatHistoryItem item, IReadOnlyList<ConversationMessage> candidates)
    {
        for (var index = 0; index < candidates.Count; index++)
            if (candidates[index].ServerItemId == item.Id) return index;

        var text = item.AssistantMessage;
        if (text is null || text.Length <= 0) return null;
        var fingerprint = VoiceTextFingerprint(text);
        if (fingerprint.Length == 0) return null;
        var apiDate = ConversationHistoryDates.Parse(item.CreatedTime);
        var matches = new List<int>();
        for (var index = 0; index < candidates.Count; index++)
        {
            if (!VoiceFingerprintsMatch(VoiceTextFingerprint(candidates[index].Text), fingerprint)) continue;
            if (apiDate is { } datedItem && Math.Abs((candidates[index].CreatedAt - datedItem).TotalMinutes) > 10)
                continue;
            matches.Add(index);
        }
        if (matches.Count == 0) return null;
        if (apiDate is not { } matchedDate) return matches[0];
        return matches.MinBy(index => Math.Abs((candidates[index].CreatedAt - matchedDate).TotalMilliseconds));
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits. For example, "Hello, World!" becomes
    /// "helloworld".
    /// </summary>
    private static string VoiceTextFingerprint(string value) =>
        new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Fingerprints match when they are equal, or when one starts with the other and the shorter is
    /// at least 20 characters. A 15-character prefix therefore never matches.
    /// </summary>
    private static bool VoiceFingerprintsMatch(string lhs, string rhs) =>
        lhs == rhs || Math.Min(lhs.Length, rhs.Length) >= 20 &&
            (lhs.StartsWith(rhs, StringComparison.Ordinal) || rhs.StartsWith(lhs, StringComparison.Ordinal));

    /// <summary>
    /// Fetches a later page with the original snapshot. The result is discarded if the load is
    /// stale or the loaded device changed. Items already seen are skipped and the rest are
    /// prepended. Existing messages keep their earlier timestamp flags, so only prepended messages
    /// get new ones.
    /// </summary>
    private async Task LoadMoreHistoryAsync(Guid requestId, string deviceImei, DateTimeOffset snapshotDate, int page, CancellationToken cancellationToken)
    {
        try
        {
            var historyPage = await _historyProvider.FetchConversationHistoryAsync(
                deviceImei,
                snapshotDate,
                page,
                HistoryPageSize,
                cancellationToken).ConfigureAwait(true);
            var voiceRecords = _voiceStore.Records(historyPage.History, deviceImei);
            var imageRecords = _imageStore.Records(historyPage.History, deviceImei);
            if (cancellationToken.IsCancellationRequested || _historyRequestId != requestId || _loadedHistoryDeviceImei != deviceImei) return;
            foreach (var record in voiceRecords) _historyVoiceRecords[record.Key] = record.Value;
            foreach (var record in imageRecords) _historyImageRecords[record.Key] = record.Value;
            var newItems = historyPage.History.Where(item => !_loadedHistoryItemIds.Contains(item.Id)).ToArray();
            foreach (var item in newItems) _loadedHistoryItemIds.Add(item.Id);
            var loaded = newItems.Reverse().SelectMany(MessagesFrom).ToArray();
            var previousVisibility = Messages.ToDictionary(message => message.Id, message => message.ShowsTimestamp);
            // The previous first message becomes the anchor, letting the view keep its place after
            // older messages are inserted above it.
            HistoryPrependAnchorId = Messages.FirstOrDefault()?.Id;
            ReplaceMessages([.. loaded, .. Messages]);
            _historyPage = page;
            // An empty page ends paging regardless of the reported total.
            if (historyPage.History.Count == 0) HasMoreHistory = false;
            else UpdateHasMoreHistory(historyPage.History.Count, historyPage.TotalCount);
            RecalculateTimestampVisibility();
            PreserveTimestampVisibility(previousVisibility);
            HistoryLoadFailed = false;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            if (_historyRequestId == requestId) HistoryLoadFailed = true;
        }
        finally
        {
            if (_historyRequestId == requestId)
            {
                _historyRequestId = null;
                _historyLoadCts?.Dispose();
                _historyLoadCts = null;
                IsLoadingMoreHistory = false;
                Notify();
            }
        }
    }

    /// <summary>
    /// Builds up to two messages from one history item. An unparsable date falls back to the
    /// current time. Assistant text picks up cached voice and image records by server item id.
    /// </summary>
    public IReadOnlyList<ConversationMessage> MessagesFrom(ChatHistoryItem item)
    {
        var date = ConversationHistoryDates.Parse(item.CreatedTime) ?? DateTimeOffset.Now;
        var history = new List<ConversationMessage>();
        if (NormalizedHistoryText(item.UserMessage) is { } userText)
        {
            // A purely numeric user message is shown as the localized wake message. For example,
            // "3" and "12.5" are both replaced.
            var displayText = IsNumericHistoryText(userText) ? _localization[ZenDesktop.Core.Localization.L10nKey.ChatWakeMessage] : userText;
            history.Add(new ConversationMessage(ConversationRole.User, displayText, createdAt: date, source: ConversationSource.History));
        }
        if (NormalizedHistoryText(item.AssistantMessage) is { } assistantText)
        {
            _historyVoiceRecords.TryGetValue(item.Id, out var voiceRecord);
            _historyImageRecords.TryGetValue(item.Id, out var imageRecord);
            history.Add(new ConversationMessage(
                ConversationRole.ZenMaster,
                assistantText,
                createdAt: date,
                source: ConversationSource.History,
                audio: voiceRecord is null ? null : new ConversationAudioAttachment
                {
                    State = ConversationAudioState.Complete,
                    Duration = voiceRecord.Duration,
                    FilePath = voiceRecord.FilePath,
                },
                image: imageRecord is null ? null : new ConversationImageAttachment
                {
                    Kind = imageRecord.Kind,
                    State = ConversationImageState.Ready,
                    Info = imageRecord.Info,
                },
                serverItemId: item.Id));
        }
        return history;
    }

    /// <summary>
    /// Trims the text. Null, empty, whitespace-only text and the ignore marker all yield null, so
    /// no bubble is built.
    /// </summary>
    internal static string? NormalizedHistoryText(string? text)
    {
        var value = text?.Trim() ?? "";
        return value.Length > 0 && value != IgnoreOlderSessionMarker ? value : null;
    }

    /// <summary>
    /// Digits, then an optional single dot, then optional digits. "42", "42." and "3.14" match,
    /// while ".5" and "1.2.3" do not.
    /// </summary>
    internal static bool IsNumericHistoryText(string text) => Regex.IsMatch(text, @"^[0-9]+\.?[0-9]*$");

    /// <summary>
    /// Clears the request id, so the cancelled task's finally block finds a mismatch and does
    /// nothing.
    /// </summary>
    private void CancelHistoryLoad()
    {
        _historyLoadCts?.Cancel();
        _historyLoadCts?.Dispose();
        _historyLoadCts = null;
        _historyRequestId = null;
        IsLoadingHistory = false;
        IsLoadingMoreHistory = false;
        HistoryLoadFailed = false;
    }

    /// <summary>
    /// Forgets everything about the loaded history, so the next request starts from page 1. The
    /// LoadMoreHistory throttle is reset as well.
    /// </summary>
    private void ResetHistoryState()
    {
        CancelHistoryLoad();
        _loadedHistoryDeviceImei = null;
        _historySnapshotDate = null;
        _historyPage = 0;
        _loadedHistoryItemIds.Clear();
        _historyVoiceRecords.Clear();
        _historyImageRecords.Clear();
        _lastHistoryLoadMoreAt = DateTimeOffset.MinValue;
        HasMoreHistory = false;
        HistoryPrependAnchorId = null;
    }

    /// <summary>
    /// With a total, more exists while fewer ids are loaded. For example, 20 loaded of 25 gives
    /// true. Without a total, a full page suggests more: 7 items returned gives false.
    /// </summary>
    private void UpdateHasMoreHistory(int returnedItemCount, int? totalCount)
    {
        HasMoreHistory = totalCount is { } total
            ? _loadedHistoryItemIds.Count < total
            : returnedItemCount >= HistoryPageSize;
    }

    /// <summary>
    /// Only user messages show times. The first one shows, and each later one shows when more than
    /// 15 minutes passed since the previous user message. For example, 10:00 shows, 10:10 hides,
    /// and 10:30 shows.
    /// </summary>
    private void RecalculateTimestampVisibility()
    {
        DateTimeOffset? previousHumanCreatedAt = null;
        foreach (var message in Messages)
        {
            if (message.Role != ConversationRole.User)
            {
                message.ShowsTimestamp = false;
                continue;
            }
            message.ShowsTimestamp = previousHumanCreatedAt is null
                || message.CreatedAt - previousHumanCreatedAt.Value > TimeSpan.FromMinutes(15);
            previousHumanCreatedAt = message.CreatedAt;
        }
    }

    /// <summary>
    /// Restores saved flags for the messages that existed before a prepend, so their visible times
    /// do not shift.
    /// </summary>
    private void PreserveTimestampVisibility(IReadOnlyDictionary<Guid, bool> visibilityByMessageId)
    {
        foreach (var message in Messages)
            if (visibilityByMessageId.TryGetValue(message.Id, out var showsTimestamp))
                message.ShowsTimestamp = showsTimestamp;
    }

    /// <summary>
    /// Adds the greeting only when the transcript is empty.
    /// </summary>
    private void EnsureGreeting()
    {
        if (Messages.Count > 0) return;
        AppendMessage(new ConversationMessage(
            ConversationRole.ZenMaster,
            _localization[_plugin.Copy.InitialGreetingKey],
            source: ConversationSource.Greeting));
    }

    private ConversationMessage? FindMessage(Guid id) => Messages.FirstOrDefault(message => message.Id == id);

    /// <summary>
    /// Builds a new list, so any reader holding the previous list keeps an unchanged snapshot.
    /// </summary>
    private void AppendMessage(ConversationMessage message) => ReplaceMessages([.. Messages, message]);

    private void ReplaceMessages(IReadOnlyList<ConversationMessage> messages) => Messages = messages;

    private void SetActiveRequestId(Guid? value)
    {
        _activeRequestId = value;
        SyncSocketActivity();
    }

    /// <summary>
    /// The socket is reported in use while interaction is locked or a reply is awaited. Every
    /// setter that can change either input calls this.
    /// </summary>
    private void SyncSocketActivity()
    {
        ConversationActivityState.Shared.SetUsingWebSocket(IsInteractionLocked || IsAwaitingResponse);
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Per-response generation state. GenerationId lets a poller notice that its tracker was
    /// replaced. HasStop records that the reply stopped streaming, and HasSucceeded that the server
    /// reported success.
    /// </summary>
    private sealed class ImageGenerationTracker(Guid generationId, TaoistConversationImageKind kind, string deviceImei, bool hasStop)
    {
        public Guid GenerationId { get; } = generationId;
        public TaoistConversationImageKind Kind { get; } = kind;
        public string DeviceImei { get; } = deviceImei;
        public bool HasStop { get; set; } = hasStop;
        public bool HasSucceeded { get; set; }
    }
}
