/*
 * Drives a meditation page: it loads a list of guidances from a service, tracks the selected one,
 * and sends a text request over a shared chat client whose audio events feed a decoding and
 * playback pipeline. Each request gets a fresh Guid held in _activeRequestId, and async
 * continuations and pipeline callbacks compare against it, or against the current _pipeline
 * reference, so work for a superseded request drops out. Phase moves from Idle to Buffering, then
 * to Playable or Failed, with pipeline events posted back through the UI delegate to drive those
 * transitions. Audio that finishes receiving is frozen into a session and cached per normalized
 * IMEI and guidance id, so reselecting a theme can replay from memory. Stop, BeginNext and cached
 * playback close the previous connection in background tasks, and later requests await that
 * shutdown before reusing the client.
 */
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Persistence;

namespace ZenDesktop.Core.Meditation;

/// <summary>
/// 冥想页的业务状态与会话编排
///
/// 缓存按设备 IMEI 分区（复用 <see cref="ImeiScopedStorage.NormalizedImei"/>），
/// 列表来自后台接口，播放复用文本通道 + 音频解码 + 音频输出链路。
/// 会话语义：
/// - 上方主按钮：未播放/失败时发起请求，选中同一主题时暂停/恢复，选中其他主题时改播该主题；
/// - 下方「下一个」总是新建一次请求（取列表中当前选中主题的下一个，并带上该主题的文案）；
/// - 进入冥想页时不自动开播，由调用方触发第一次请求。
/// </summary>
public sealed class MeditationStore
{
    /// <summary>
    /// Replaced as a whole by LoadGuidancesAsync, which keeps only items whose name is non-blank
    /// after trimming.
    /// </summary>
    public IReadOnlyList<MeditationGuidance> Guidances { get; private set; } = Array.Empty<MeditationGuidance>();
    public MeditationPlaybackPhase Phase { get; private set; } = MeditationPlaybackPhase.Idle;
    public string? Topic { get; private set; }
    public TimeSpan BufferedDuration
    {
        // While a pipeline exists, the live buffered length comes from it; otherwise it is the
        // stored value, which FinishAudioStream sets from the frozen session and the reset paths
        // set back to zero.
        get => _pipeline?.BufferedDuration ?? _bufferedDuration;
        private set => _bufferedDuration = value;
    }
    public string? SelectedGuidanceId { get; private set; }
    public bool IsLoadingGuidances { get; private set; }
    public L10nKey? GuidanceFailureKey { get; private set; }

    public bool IsBuffering => Phase == MeditationPlaybackPhase.Buffering;
    /// <summary>
    /// Combines the store's phase with the player's own state, so the player counts as playing or
    /// paused only while Phase is Playable.
    /// </summary>
    public bool IsPlaying => Phase == MeditationPlaybackPhase.Playable && _audioPlayer.IsPlaying;
    public bool IsPaused => Phase == MeditationPlaybackPhase.Playable && _audioPlayer.IsPaused;
    public bool CanUsePlaybackControl => Phase != MeditationPlaybackPhase.Buffering;
    /// <summary>
    /// _hasStartedPlayback is set by the pipeline's PlaybackStarted callback or by cached playback,
    /// and cleared by ClearMeditationData and Fail, so "next" stays disabled until some audio has
    /// actually started.
    /// </summary>
    public bool CanRequestNext => Phase == MeditationPlaybackPhase.Playable && _hasStartedPlayback;
    public bool CanSelectGuidance => Phase != MeditationPlaybackPhase.Buffering;
    /// <summary>
    /// Resolves the id against the current list, so it yields null when the id is no longer present
    /// after a reload.
    /// </summary>
    public MeditationGuidance? SelectedGuidance =>
        SelectedGuidanceId is { } id
            ? Guidances.FirstOrDefault(item => item.Id == id)
            : null;

    /// <summary>
    /// Whether the next primary press belongs to another selected theme
    /// rather than toggling the current one.
    /// If the selected theme already has a cached meditation, a theme
    /// switch starts that theme's cached playback instead of requesting again.
    /// </summary>
    public bool PrimaryBeginsNewRequest => Phase switch
    {
        MeditationPlaybackPhase.Idle or
        MeditationPlaybackPhase.Failed => true,
        MeditationPlaybackPhase.Playable => SelectedGuidanceId != _activeGuidanceId,
        _ => false
    };

    /// <summary>
    /// Raised synchronously by Notify on whichever thread makes the change; some calls come from
    /// request tasks running after ConfigureAwait(false), not only from the UI delegates.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>AI 订阅失效导致请求失败时触发，宿主据此关闭登录后置 AI 模块。</summary>
    public event EventHandler<L10nKey>? SubscriptionExpired;

    /// <summary>
    /// Fraction of the streaming threshold buffered so far: half the threshold gives 0.5, and
    /// anything at or past it is clamped to 1.
    /// </summary>
    public double BufferProgress => Math.Min(1, BufferedDuration.TotalSeconds / TtsPcmStreamSession.StreamingThreshold.TotalSeconds);
    /// <summary>
    /// A zero or negative player duration returns 0 instead of dividing by it.
    /// </summary>
    public double PlaybackProgress => _audioPlayer.Duration <= TimeSpan.Zero
        ? 0
        : Math.Min(1, _audioPlayer.Progress.TotalSeconds / _audioPlayer.Duration.TotalSeconds);
    public TimeSpan PlaybackElapsedTime => _audioPlayer.Progress;
    /// <summary>
    /// Takes the larger of the buffered length and the player's duration, so the value does not
    /// shrink while one of them lags behind the other.
    /// </summary>
    public TimeSpan AvailableAudioDuration => BufferedDuration > _audioPlayer.Duration
        ? BufferedDuration
        : _audioPlayer.Duration;

    public L10nKey? FailureKey { get; private set; }

    public MeditationStore(
        ITextChatClient textChatClient,
        ITextChatIdentityProvider identityProvider,
        IConversationAudioPlayer audioPlayer,
        IMeditationGuidanceService guidanceService,
        LocalizationService localization,
        Action<Action>? marshalToUi = null,
        Action<Action>? postToUi = null)
    {
        _textChatClient = textChatClient;
        _identityProvider = identityProvider;
        _audioPlayer = audioPlayer;
        _guidanceService = guidanceService;
        _localization = localization;
        // Without a UI delegate, work runs inline on the calling thread.
        _marshalToUi = marshalToUi ?? (action => action());
        // Pipeline callbacks go through _postToUi, while socket events and clearing _shutdownTask
        // go through _marshalToUi; when only one delegate is given, both paths use it.
        _postToUi = postToUi ?? _marshalToUi;

        // Forwards every player change into Changed, so readers of IsPlaying, IsPaused and the
        // progress values refresh.
        _audioPlayer.Changed += (_, _) => Notify();
    }

    /// <summary>
    /// 宿主在打开/切换页面前记录当前登录设备 IMEI，用于按设备区分缓存。
    /// </summary>
    public void SelectDeviceImei(string? imei)
    {
        // The normalized value is the key into the per-device cache; RunRequestAsync later
        // overwrites it with the IMEI the identity provider returns.
        _deviceImei = ImeiScopedStorage.NormalizedImei(imei);
    }

    /// <summary>
    /// 拉取冥想列表（含缩略图）。须在 AI 菜单登录态建立后调用。
    /// 每次进入清单页都重新拉取；加载中和失败都会发通知，宿主据此在列表区显示对应卡片。
    /// <paramref name="language"/> 决定后端返回的 name/summary 语言，与请求文案同一枚举。
    /// </summary>
    public async Task LoadGuidancesAsync(AppLanguage language)
    {
        // Each call stamps a new load id, so only the most recent call may write the list; earlier
        // calls see a mismatch after their await and return.
        var loadId = Guid.NewGuid();
        _guidanceLoadId = loadId;

        // Without authentication the service is not called at all: the list and selection are
        // emptied, no failure is shown, and listeners are still notified.
        if (!_guidanceService.IsMeditationGuidanceAuthenticated)
        {
            Guidances = Array.Empty<MeditationGuidance>();
            SelectedGuidanceId = null;
            IsLoadingGuidances = false;
            GuidanceFailureKey = null;
            Notify();
            return;
        }

        IsLoadingGuidances = true;
        GuidanceFailureKey = null;
        Notify();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the state writes below
            // happen where the call began.
            var items = await _guidanceService.FetchMeditationGuidancesAsync(language, CancellationToken.None)
                .ConfigureAwait(true);
            if (_guidanceLoadId != loadId)
            {
                // 晚到的旧响应必须丢弃，不能覆盖当前页面/设备的状态
                return;
            }

            Guidances = items.Where(item => item.Name.Trim().Length > 0).ToArray();
            // 当前选中的冥想被服务器删除时退回默认（不自动开播，仅只影响下次请求的主题）
            var selected = SelectedGuidanceId;
            // A selection survives a reload only if its id is still in the filtered list.
            if (selected is not null && Guidances.All(item => item.Id != selected))
            {
                SelectedGuidanceId = null;
            }
            IsLoadingGuidances = false;
            Notify();
        }
        catch (Exception)
        {
            // A failure of a superseded load is ignored just like a late success.
            if (_guidanceLoadId != loadId)
            {
                return;
            }

            // A current failure empties the list and the selection and sets a failure key for the
            // host to show.
            Guidances = Array.Empty<MeditationGuidance>();
            SelectedGuidanceId = null;
            IsLoadingGuidances = false;
            GuidanceFailureKey = L10nKey.MeditationThemesLoadFailed;
            Notify();
        }
    }

    /// <summary>
    /// 列表里点选了一个冥想（只写界面状态，从不自动开播）。
    /// Buffering 期间选中被拒绝：当前 buffering 是用旧 guidance.Id/旧 Topic 发出的请求，
    /// 中途改选会让本次 buffering 仍然按旧主题开播，行为不可预测；只允许在
    /// Idle/Playable/Failed 下切换，给下一次点击一致的语义。
    /// </summary>
    public void SelectGuidance(MeditationGuidance? guidance)
    {
        if (!CanSelectGuidance)
        {
            return;
        }

        // Passing null clears the selection, so the next request uses the standard command rather
        // than a themed one.
        SelectedGuidanceId = guidance?.Id;
        Notify();
    }

    /// <summary>
    /// 上方主按钮：未播放/失败 → 用当前选中的冥想主题请求；
    /// 已选择另一主题 → 放弃旧请求，改用新选中主题的缓存或新请求播放；
    /// 否则仅在确定选中主题仍是正在播放的主题时暂停/恢复。
    /// </summary>
    /// <param name="language">决定冥想文本内容的语言</param>
    /// <param name="requestCommandKey">未选中主题时使用的标准请求命令</param>
    /// <param name="themedRequestCommandFormatKey">选中主题时使用的包装命令格式</param>
    /// <remarks>
    /// <paramref name="language"/> 与 <paramref name="requestCommandKey"/>/<paramref name="themedRequestCommandFormatKey"/>
    /// 必须一致（由宿主统一提供），和列表语言、请求文本一起对齐。
    /// </remarks>
    public void PerformPrimaryAction(
        AppLanguage language,
        L10nKey requestCommandKey = L10nKey.MeditationRequestCommand,
        L10nKey themedRequestCommandFormatKey = L10nKey.MeditationThemeRequestCommandFormat)
    {
        // Buffering matches no case, so a primary press while audio is still arriving does
        // nothing.
        switch (Phase)
        {
            case MeditationPlaybackPhase.Idle:
            case MeditationPlaybackPhase.Failed:
                // Begin replays the selected theme from cache when one exists, otherwise it starts
                // a network request.
                Begin(language, requestCommandKey, themedRequestCommandFormatKey, SelectedGuidance);
                break;
            case MeditationPlaybackPhase.Playable:
                if (PrimaryBeginsNewRequest)
                {
                    var selectedGuidance = SelectedGuidance;
                    // A different, cached theme is replayed from memory through Begin; the
                    // selection can also be null here when it was cleared while a theme played.
                    if (selectedGuidance is not null &&
                        CachedMeditationFor(selectedGuidance.Id) is not null)
                    {
                        Begin(
                            language,
                            requestCommandKey,
                            themedRequestCommandFormatKey,
                            selectedGuidance);
                    }
                    else
                    {
                        // An uncached theme, or no theme, goes through BeginNext, which aborts the
                        // running connection and waits a cooling period before sending, unlike
                        // Begin, which only cancels.
                        BeginNext(language, requestCommandKey, themedRequestCommandFormatKey, SelectedGuidance);
                    }
                }
                else
                {
                    // The selection still matches the playing theme, so the press only pauses or
                    // resumes.
                    TogglePlayback();
                }
                break;
        }
    }

    /// <summary>
    /// 下方「下一个」按钮：始终重新发起下一次请求；
    /// 页面已选中冥想时改用列表中的下一个主题；页面未选中时发标准请求。
    /// </summary>
    public void RequestNext(
        AppLanguage language,
        L10nKey requestCommandKey = L10nKey.MeditationRequestCommand,
        L10nKey themedRequestCommandFormatKey = L10nKey.MeditationThemeRequestCommandFormat)
    {
        if (!CanRequestNext)
        {
            return;
        }

        // Example: with list [A, B, C] and C selected, the next guidance is A and the selection
        // moves to A; with no selection, the selection stays null and a standard request is sent.
        var nextGuidance = NextGuidanceForRequest();
        if (SelectedGuidanceId is not null)
        {
            // If the selected id has disappeared from the list, the next guidance is null and the
            // selection is cleared too.
            SelectedGuidanceId = nextGuidance?.Id;
        }

        BeginNext(language, requestCommandKey, themedRequestCommandFormatKey, nextGuidance);
    }

    /// <summary>冥想页离开时调用：停止播放、失效活跃请求、关闭已开启的独立连接。</summary>
    public void Stop()
    {
        // Read before the flag is reset below, since the decision to abort the connection depends
        // on whether a response was still streaming.
        var shouldAbort = _isReceivingResponse;
        var activeTask = _requestTask;
        // Clearing the active id turns every later callback, retry and Fail for the old request
        // into a no-op.
        _requestCts?.Cancel();
        _activeRequestId = null;
        _isReceivingResponse = false;
        _requestTask = null;

        StopPipeline();
        _audioPlayer.Stop();
        ClearMeditationData();

        Phase = MeditationPlaybackPhase.Idle;
        FailureKey = null;
        Notify();

        // A shutdown already in flight keeps ownership of the client cleanup, so a second one is
        // not started.
        if (_shutdownTask is not null)
        {
            return;
        }

        // Only one shutdown task runs at a time.
        var client = _textChatClient;
        // Background sequence: abort only if a response was still streaming, cancel the client
        // request, wait for the old request task, cool down for AbortReconnectDelay after an
        // abort, then clear the marker. Begin and BeginNext await this task before they use the
        // client.
        _shutdownTask = Task.Run(async () =>
        {
            if (shouldAbort)
            {
                await client.AbortActiveRequestAsync().ConfigureAwait(false);
            }
            await client.CancelActiveRequestAsync().ConfigureAwait(false);
            if (activeTask is not null)
            {
                // Let the old task observe cancellation before a later request
                // reuses the same client.
                try
                {
                    await activeTask.ConfigureAwait(false);
                }
                // The stopped task owns whatever internal cancellation details it had.
                catch (Exception)
                {
                }
            }
            if (shouldAbort)
            {
                // Give the aborted connection a short cooling period before
                // a later request reconnects.
                try
                {
                    await Task.Delay(AbortReconnectDelay).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
            // Cleared through the UI delegate, so the write happens on the same side that Begin
            // and BeginNext read it from.
            _marshalToUi(() => _shutdownTask = null);
        });
    }

    /// <summary>
    /// 从当前清单视图中挑出本次请求用什么主题：纯函数，不修改
    /// SelectedGuidanceId/SelectedGuidance。返回 null 时请求走标准请求命令；
    /// 页面未选中任何卡片、列表为空或选中主题已被服务器下架时都返回 null，
    /// 否则返回列表中选中主题的下一个（末尾回到第一个）。
    /// </summary>
    private MeditationGuidance? NextGuidanceForRequest()
    {
        // No selection or an empty list means a standard request.
        if (SelectedGuidanceId is null || Guidances.Count == 0)
        {
            return null;
        }

        var items = Guidances.ToList();
        var currentIndex = items.FindIndex(item => item.Id == SelectedGuidanceId);
        if (currentIndex < 0)
        {
            return null;
        }

        // The modulo wraps the last item back to the first: with 3 items and the current item at
        // index 2, (2 + 1) % 3 is 0.
        return Guidances[(currentIndex + 1) % Guidances.Count];
    }

    private void Begin(
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance)
    {
        // A cache hit for this device and theme plays from memory and sends no network request.
        if (guidance is { } selectedGuidance &&
            CachedMeditationFor(selectedGuidance.Id) is { } cachedMeditation)
        {
            // Cached playback does not wait for the old connection's cleanup.
            // Starting a new request below still waits for a pending shutdown first.
            PlayCachedMeditation(cachedMeditation, selectedGuidance.Id);
            return;
        }

        // Captured before any reset, so the new request waits for a pending shutdown before
        // touching the client.
        var previousShutdown = _shutdownTask;
        // Begin only cancels the previous token; the old exchange ends through that cancellation
        // and the CancelActiveRequestAsync call inside the new task.
        _requestCts?.Cancel();
        StopPipeline();
        _audioPlayer.Stop();
        ClearMeditationData();

        // When the guidance is null, Topic stays null and Consume fills it from text fragments
        // parsed out of the response.
        _activeGuidanceId = guidance?.Id;
        Topic = guidance?.Name;

        // The id is assigned before StartPipeline so the pipeline's StreamId matches and audio
        // events take the direct path in HandleSocketEventAsync.
        var requestId = Guid.NewGuid();
        _activeRequestId = requestId;
        StartPipeline(requestId);
        Phase = MeditationPlaybackPhase.Buffering;
        FailureKey = null;
        Notify();

        var cts = new CancellationTokenSource();
        _requestCts = cts;
        // Awaits the previous shutdown and cancels any client request, then starts the first
        // attempt with a retry count of 0.
        _requestTask = Task.Run(async () =>
        {
            if (previousShutdown is not null)
            {
                await previousShutdown.ConfigureAwait(false);
            }
            await _textChatClient.CancelActiveRequestAsync().ConfigureAwait(false);
            // The user may have started another action while this task waited, so it checks again
            // that it is still current.
            if (_activeRequestId != requestId || cts.IsCancellationRequested)
            {
                return;
            }
            await RunRequestAsync(
                    requestId,
                    language,
                    requestCommandKey,
                    themedRequestCommandFormatKey,
                    guidance,
                    0,
                    cts.Token)
                .ConfigureAwait(false);
        });
    }

    private void BeginNext(
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance)
    {
        // Drops this theme's cache entry so the request goes to the server instead of replaying
        // memory.
        if (guidance is not null)
        {
            // Force the next request for this guidance to use the server again;
            // in-memory replay is also released by the pipeline Stop below.
            RemoveCachedMeditation(guidance.Id);
        }
        // The old task, token and shutdown are captured here because new ones replace them below.
        var previousTask = _requestTask;
        var previousCts = _requestCts;
        var shutdownToReplace = _shutdownTask;
        StopPipeline();
        _audioPlayer.Stop();
        ClearMeditationData();

        _activeGuidanceId = guidance?.Id;
        Topic = guidance?.Name;

        var requestId = Guid.NewGuid();
        _activeRequestId = requestId;
        StartPipeline(requestId);
        Phase = MeditationPlaybackPhase.Buffering;
        FailureKey = null;
        Notify();

        var cts = new CancellationTokenSource();
        _requestCts = cts;
        _requestTask = Task.Run(async () =>
        {
            // 已有离页连接正在关闭时，交给它完成 abort+cancel，
            // 不再重复取消/Abort。
            if (shutdownToReplace is not null)
            {
                // An earlier shutdown already aborts and cancels the connection, so this path only
                // waits for it and skips its own abort and cooling delay.
                await shutdownToReplace.ConfigureAwait(false);
            }
            else
            {
                // Abort the previous request and wait for its task to finish
                // before the new request reuses the client.
                await _textChatClient.AbortActiveRequestAsync().ConfigureAwait(false);
                // The old token is cancelled only after the abort, so the old task sees both
                // before it is awaited.
                previousCts?.Cancel();
                if (previousTask is not null)
                {
                    // Cancellation is cooperative; wait until the old task has ended.
                    try
                    {
                        await previousTask.ConfigureAwait(false);
                    }
                    // The superseded task may end in an ordinary cancellation or
                    // connection error; its result is not relevant to this request.
                    catch (Exception)
                    {
                    }
                }
                // Clears any request state left on the client before the new request reuses it.
                await _textChatClient.CancelActiveRequestAsync().ConfigureAwait(false);

                // The delay uses the new token, so Stop or another action can end the wait early.
                try
                {
                    // A brief cooling period after the abort before reconnecting.
                    await Task.Delay(AbortReconnectDelay, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Navigation away from the meditation page cancels this
                    // backoff instead of allowing a superseded request to go on.
                    return;
                }
            }
            // Checked again after the waits, because a newer action may have replaced or cancelled
            // this request in the meantime.
            if (_activeRequestId != requestId || cts.IsCancellationRequested)
            {
                return;
            }
            await RunRequestAsync(
                    requestId,
                    language,
                    requestCommandKey,
                    themedRequestCommandFormatKey,
                    guidance,
                    0,
                    cts.Token)
                .ConfigureAwait(false);
        });
    }

    private async Task RunRequestAsync(
        Guid requestId,
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance,
        int shortAudioRetryCount,
        CancellationToken cancellationToken)
    {
        // A blank identity fails the request with the character-unavailable message before
        // anything is sent.
        var deviceImei = await _identityProvider.CurrentTextChatDeviceImeiAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(deviceImei))
        {
            Fail(requestId, L10nKey.MeditationCharacterUnavailable);
            return;
        }

        // The cache key follows the IMEI this request actually used.
        _deviceImei = ImeiScopedStorage.NormalizedImei(deviceImei);

        // The identity lookup is awaited, so the request may have been superseded during it.
        if (_activeRequestId != requestId || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The setter also publishes the flag to the shared activity state.
        _isReceivingResponse = true;

        try
        {
            // Audio and text arrive through the callback while this call is awaited; it returns
            // once the client finishes the exchange.
            await _textChatClient.SendTextAsync(
                    RequestText(language, requestCommandKey, themedRequestCommandFormatKey, guidance),
                    deviceImei,
                    evt => HandleSocketEventAsync(evt, requestId),
                    cancellationToken)
                .ConfigureAwait(false);

            _isReceivingResponse = false;
            // A request superseded during the exchange leaves all state to the newer request.
            if (_activeRequestId != requestId)
            {
                return;
            }

            // Waits for decoding to drain and for the pipeline to decide whether playback started
            // before the audio is frozen.
            _pipeline?.MarkReceiveFinished();
            var playbackStarted = false;
            if (_pipeline is { } pipeline)
            {
                await pipeline.WaitForDecodeCompletedAsync(cancellationToken).ConfigureAwait(false);
                playbackStarted = await pipeline.WaitForPlaybackDecisionAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Freezes the received audio and caches it when it qualifies.
            FinishAudioStream();

            // Neither the pipeline nor the store saw playback start, which is treated as audio too
            // short to play; a themed request gets one retry before failing.
            if (!playbackStarted && !_hasStartedPlayback)
            {
                if (await RetrySelectedThemeIfPossibleAsync(
                        requestId,
                        language,
                        requestCommandKey,
                        themedRequestCommandFormatKey,
                        guidance,
                        shortAudioRetryCount,
                        cancellationToken)
                    .ConfigureAwait(false))
                {
                    return;
                }

                Fail(requestId, L10nKey.MeditationAudioTooShort);
                return;
            }

            // On success the active id is cleared so later Fail calls and retries for this id do
            // nothing; Phase stays as the pipeline callbacks set it.
            _activeRequestId = null;
            _requestTask = null;
            Notify();
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from a newer action or Stop, which already owns the state, so
            // only the socket flag is reset.
            _isReceivingResponse = false;
        }
        catch (TextChatSocketException ex)
        {
            // Socket errors for a superseded request are ignored.
            _isReceivingResponse = false;
            if (_activeRequestId != requestId)
            {
                return;
            }

            // An expired subscription is never retried. Fail raises SubscriptionExpired only when
            // the resulting key is one of the two quota-expired messages.
            if (ex.Kind == TextChatSocketErrorKind.SubscriptionExpired &&
                ex.SubscriptionKind is { } expirationKind)
            {
                // Maps the subscription kind to its message key, and Fail then raises
                // SubscriptionExpired for the quota-expired keys.
                Fail(requestId, AiSubscriptionExpiration.MessageKey(expirationKind));
                return;
            }

            await HandleRequestFailureAsync(
                requestId,
                language,
                requestCommandKey,
                themedRequestCommandFormatKey,
                guidance,
                shortAudioRetryCount,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any other exception is handled the same way as a non-subscription socket error.
            _isReceivingResponse = false;
            if (_activeRequestId != requestId)
            {
                return;
            }
            await HandleRequestFailureAsync(
                requestId,
                language,
                requestCommandKey,
                themedRequestCommandFormatKey,
                guidance,
                shortAudioRetryCount,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A failure after playback has started keeps the audio already received.
    /// A failure before playback started retries the selected theme once
    /// if possible, and otherwise reports a connection error.
    /// </summary>
    private async Task HandleRequestFailureAsync(
        Guid requestId,
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance,
        int shortAudioRetryCount,
        CancellationToken cancellationToken)
    {
        // The pipeline flag covers playback that began but whose posted PlaybackStarted callback
        // has not yet set _hasStartedPlayback.
        if (_hasStartedPlayback || _pipeline?.PlaybackHasStarted == true)
        {
            // Partial audio has already been played. Keep that prefix;
            // retrying here would duplicate what the user already heard.
            FinishAudioStream();
            // Clearing the request id ends the request without changing Phase, so the received
            // part stays playable.
            _activeRequestId = null;
            _requestTask = null;
            Notify();
            return;
        }

        if (await RetrySelectedThemeIfPossibleAsync(
                requestId,
                language,
                requestCommandKey,
                themedRequestCommandFormatKey,
                guidance,
                shortAudioRetryCount,
                cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Reached when the request is standard, the retry was already used, or the request is no
        // longer current.
        Fail(requestId, L10nKey.MeditationConnectionError);
    }

    /// <summary>
    /// Replays the same guidance once after roughly one second. The delay is
    /// cancellation-aware so a user action never receives a late replay.
    /// </summary>
    private async Task<bool> RetrySelectedThemeIfPossibleAsync(
        Guid requestId,
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance,
        int shortAudioRetryCount,
        CancellationToken cancellationToken)
    {
        // Only themed requests are retried, and with a maximum of 1 a request that already retried
        // once returns false here.
        if (guidance is null ||
            shortAudioRetryCount >= MaximumShortAudioRetryCount ||
            _activeRequestId != requestId ||
            cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        // Closes the failed exchange on the client before the pipeline is rebuilt.
        await _textChatClient.CancelActiveRequestAsync().ConfigureAwait(false);

        PrepareForShortAudioRetry(guidance);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Returns true even when cancelled, so the caller does not call Fail; the action that
            // cancelled owns the state.
            return true;
        }

        if (_activeRequestId != requestId || cancellationToken.IsCancellationRequested)
        {
            return true;
        }

        // Recurses with the count raised by one: the first attempt runs with 0, the retry with 1,
        // and a failure of the retry can no longer retry.
        await RunRequestAsync(
                requestId,
                language,
                requestCommandKey,
                themedRequestCommandFormatKey,
                guidance,
                shortAudioRetryCount + 1,
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    private Task HandleSocketEventAsync(TextChatSocketEvent socketEvent, Guid requestId)
    {
        // Hot path: while the requested pipeline is current, enqueue directly.
        // Any other event still marshals through MarshalEventAsync.
        var pipeline = _pipeline;
        // Audio bytes for the current pipeline are enqueued on the socket's own thread, avoiding
        // one UI dispatch per packet; stale audio and every other event go through
        // MarshalEventAsync.
        if (pipeline is not null && pipeline.StreamId == requestId)
        {
            switch (socketEvent)
            {
                case TextChatSocketEvent.Opus opus:
                    pipeline.EnqueueOpus(opus.Packet);
                    return Task.CompletedTask;
                case TextChatSocketEvent.Audio audio:
                    pipeline.EnqueuePcm(audio.Pcm);
                    return Task.CompletedTask;
            }
        }
        return MarshalEventAsync(socketEvent, requestId);
    }

    private Task MarshalEventAsync(TextChatSocketEvent socketEvent, Guid requestId)
    {
        // Asynchronous continuations keep the socket reader's continuation from running inline
        // inside the UI callback when SetResult is called.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _marshalToUi(() =>
        {
            try
            {
                // An exception from Consume is passed back to the socket callback through the
                // returned task.
                Consume(socketEvent, requestId);
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        });
        return completion.Task;
    }

    private void Consume(TextChatSocketEvent socketEvent, Guid requestId)
    {
        // Events of a request that is no longer active are dropped.
        if (_activeRequestId != requestId)
        {
            return;
        }

        switch (socketEvent)
        {
            case TextChatSocketEvent.TextFragment fragment:
                // Text is parsed only while no topic is known, and a themed request already has
                // its topic, so only standard requests take their topic from the response.
                if (Topic == null && _topicParser.Append(fragment.Fragment) is { } updatedTopic)
                {
                    Topic = updatedTopic;
                    Notify();
                }
                break;
            // The receive loop has finished; only decoding can still be underway.
            case TextChatSocketEvent.Drained:
                // Frees the socket flag as soon as receiving ends, before decoding has finished.
                _isReceivingResponse = false;
                _pipeline?.MarkReceiveFinished();
                Notify();
                break;
        }
    }

    /// <summary>接收/解码已结束：冻结当前完整 PCM，供内存播放和缓存使用。</summary>
    private void FinishAudioStream()
    {
        // Copies the pipeline's PCM into a new, finished session under the same stream id, so
        // playback toggling and the cache use a fixed set of bytes.
        if (_pipeline is { } pipeline)
        {
            pipeline.MarkReceiveFinished();
            var pcm = pipeline.SnapshotPcm();
            var frozen = new TtsPcmStreamSession(pipeline.StreamId);
            // An empty snapshot still yields a finished session, with zero duration.
            if (pcm.Length > 0)
            {
                frozen.Append(pcm);
            }
            frozen.Finish();
            _audioSession = frozen;
            BufferedDuration = frozen.Duration;
            CacheMeditationIfPossible(frozen);
            return;
        }

        // Without a pipeline, an existing unfinished session is finished in place instead.
        if (_audioSession is { IsFinished: false } session)
        {
            session.Finish();
            BufferedDuration = session.Duration;
            CacheMeditationIfPossible(session);
        }
    }

    private void TogglePlayback()
    {
        if (Phase != MeditationPlaybackPhase.Playable || !_hasStartedPlayback)
        {
            return;
        }

        // The pipeline's stream id is used first; cached playback has no pipeline, so the
        // session's message id is used then.
        var identity = _pipeline?.StreamId ?? _audioSession?.MessageId;
        if (identity is not { } messageId)
        {
            return;
        }

        // Audio focus is requested only when the toggle will resume, not when it pauses.
        if (!_audioPlayer.IsPlaying)
        {
            MeditationAudioFocus.Request();
        }

        // Plays the frozen bytes from memory; before any freeze an empty array and an unfinished
        // flag are passed.
        _audioPlayer.ToggleMemory(
            messageId,
            _audioSession?.PcmBytes ?? Array.Empty<byte>(),
            _audioSession?.IsFinished ?? false);

        // A player that is neither playing nor paused after the toggle means playback could not
        // start.
        if (!_audioPlayer.IsPlaying && !_audioPlayer.IsPaused)
        {
            Phase = MeditationPlaybackPhase.Failed;
            FailureKey = L10nKey.MeditationPlaybackFailed;
        }

        Notify();
    }

    private void Notify() => Changed?.Invoke(this, EventArgs.Empty);

    private string RequestText(
        AppLanguage language,
        L10nKey requestCommandKey,
        L10nKey themedRequestCommandFormatKey,
        MeditationGuidance? guidance)
    {
        // A themed request formats the theme name into the themed command for the requested
        // language.
        if (guidance is { } selectedGuidance)
        {
            // 已选中主题：用它生成带主题的 AI 请求文案。
            return _localization.Format(
                themedRequestCommandFormatKey,
                language,
                selectedGuidance.Name);
        }

        // 未选中主题：使用标准请求命令。
        return _localization.Text(requestCommandKey, language);
    }

    private void CacheMeditationIfPossible(TtsPcmStreamSession session)
    {
        // Only finished audio of a themed request that reaches the streaming threshold, with a
        // known topic and a device IMEI, is cached; shorter audio is not kept.
        if (_activeGuidanceId is not { } guidanceId ||
            !session.IsFinished ||
            session.Duration < TtsPcmStreamSession.StreamingThreshold ||
            Topic is null ||
            ImeiScopedStorage.NormalizedImei(_deviceImei) is not { } imei)
        {
            return;
        }

        if (!_cachedMeditationsByImei.TryGetValue(imei, out var cacheForImei))
        {
            cacheForImei = new Dictionary<string, CachedMeditation>();
            _cachedMeditationsByImei[imei] = cacheForImei;
        }

        // A new recording for the same device and theme replaces the earlier one.
        cacheForImei[guidanceId] = new CachedMeditation(Topic, session);
    }

    private CachedMeditation? CachedMeditationFor(string guidanceId)
    {
        // Any missing level (no IMEI, no entry for the device, no entry for the theme) yields
        // null.
        if (ImeiScopedStorage.NormalizedImei(_deviceImei) is not { } imei ||
            !_cachedMeditationsByImei.TryGetValue(imei, out var cacheForImei) ||
            !cacheForImei.TryGetValue(guidanceId, out var cachedMeditation))
        {
            return null;
        }

        return cachedMeditation;
    }

    private void RemoveCachedMeditation(string guidanceId)
    {
        // Without a device IMEI there is no cache partition to remove from.
        if (ImeiScopedStorage.NormalizedImei(_deviceImei) is not { } imei)
        {
            return;
        }

        if (_cachedMeditationsByImei.TryGetValue(imei, out var cacheForImei))
        {
            cacheForImei.Remove(guidanceId);
        }
    }

    /// <summary>
    /// Resets state for a retry of the same request and restarts the pipeline
    /// under the current request id.
    /// </summary>
    private void PrepareForShortAudioRetry(MeditationGuidance guidance)
    {
        // Unlike ClearMeditationData, this keeps _activeRequestId and _activeGuidanceId, so the
        // retry runs under the same request id and can still be cached for the same theme.
        StopPipeline();
        _audioPlayer.Stop();

        Topic = guidance.Name;
        BufferedDuration = TimeSpan.Zero;
        _audioSession = null;
        _topicParser = new MeditationTopicParser();
        _hasStartedPlayback = false;
        _isReceivingResponse = false;
        Phase = MeditationPlaybackPhase.Buffering;
        FailureKey = null;
        // The new pipeline reuses the current request id, so audio of the retry matches the direct
        // path again.
        if (_activeRequestId is { } requestId)
        {
            StartPipeline(requestId);
        }
        Notify();
    }

    private void PlayCachedMeditation(CachedMeditation cachedMeditation, string guidanceId)
    {
        // Read before ClearMeditationData resets the flag, since it decides whether a background
        // abort is needed.
        var shouldAbortExisting = _isReceivingResponse;
        // Cancelling and clearing the id silences the running request, whose later callbacks and
        // Fail calls become no-ops.
        _requestCts?.Cancel();
        _activeRequestId = null;
        _requestTask = null;

        StopPipeline();
        _audioPlayer.Stop();
        ClearMeditationData();
        _activeGuidanceId = guidanceId;
        Topic = cachedMeditation.Topic;
        _audioSession = cachedMeditation.Session;
        BufferedDuration = cachedMeditation.Session.Duration;
        // Cached sessions are already complete, so playback counts as started at once and "next"
        // becomes available.
        _hasStartedPlayback = true;
        Phase = MeditationPlaybackPhase.Playable;
        FailureKey = null;
        MeditationAudioFocus.Request();
        _audioPlayer.ToggleMemory(
            cachedMeditation.Session.MessageId,
            cachedMeditation.Session.PcmBytes,
            cachedMeditation.Session.IsFinished);

        // A cached replay the player could not start moves straight to Failed.
        if (!_audioPlayer.IsPlaying)
        {
            Phase = MeditationPlaybackPhase.Failed;
            FailureKey = L10nKey.MeditationPlaybackFailed;
        }

        Notify();

        // With no response streaming there is no connection to close.
        if (!shouldAbortExisting)
        {
            return;
        }

        // No new request is being sent, but an earlier connection may still be
        // delivering audio in the background. Abort and cancel it, then wait a
        // short cooling period before allowing a new request.
        var client = _textChatClient;
        // Replaces the shutdown marker, so a later network request waits for this abort, cancel
        // and cooling delay before it reuses the client.
        _shutdownTask = Task.Run(async () =>
        {
            await client.AbortActiveRequestAsync().ConfigureAwait(false);
            await client.CancelActiveRequestAsync().ConfigureAwait(false);
            try
            {
                await Task.Delay(AbortReconnectDelay).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            _marshalToUi(() => _shutdownTask = null);
        });
    }

    private void Fail(Guid requestId, L10nKey key)
    {
        // Failures of superseded requests are ignored, so a late error cannot overwrite the state
        // of a newer request.
        if (_activeRequestId != requestId)
        {
            return;
        }

        _activeRequestId = null;
        // Cancelling the token also stops any pending retry delay of this request.
        _requestCts?.Cancel();
        _requestTask = null;
        StopPipeline();
        _audioPlayer.Stop();
        _hasStartedPlayback = false;
        _audioSession = null;
        BufferedDuration = TimeSpan.Zero;
        Phase = MeditationPlaybackPhase.Failed;
        FailureKey = key;
        Notify();

        // Only the two quota-expired keys raise the event, and it is raised after listeners have
        // seen the Failed state.
        if (key is L10nKey.MembershipFreeQuotaExpiredMessage or L10nKey.MembershipRechargeQuotaExpiredMessage)
        {
            SubscriptionExpired?.Invoke(this, key);
        }
    }

    private void ClearMeditationData()
    {
        // Clears per-request data only; Phase, FailureKey, the request id and the pipeline are
        // left to the caller.
        Topic = null;
        BufferedDuration = TimeSpan.Zero;
        _audioSession = null;
        _topicParser = new MeditationTopicParser();
        _hasStartedPlayback = false;
        _isReceivingResponse = false;
        _activeGuidanceId = null;
    }

    private void StartPipeline(Guid requestId)
    {
        // Any previous pipeline is detached and stopped first, so at most one pipeline is attached
        // to the store.
        StopPipeline();
        var pipeline = new MeditationAudioPipeline(
            _audioPlayer,
            requestId,
            _postToUi,
            null,
            MeditationAudioFocus.Request);
        // Each handler checks that the sender is still the current pipeline, because events
        // already posted can arrive after a replacement.
        pipeline.BufferedDurationChanged += OnPipelineBufferedDurationChanged;
        pipeline.PlaybackStarted += OnPipelinePlaybackStarted;
        pipeline.PlaybackFailed += OnPipelinePlaybackFailed;
        _pipeline = pipeline;
    }

    private void StopPipeline()
    {
        if (_pipeline is not { } pipeline)
        {
            return;
        }

        // Handlers are detached and the field cleared before Stop, so anything raised during the
        // stop is not handled by the store.
        pipeline.BufferedDurationChanged -= OnPipelineBufferedDurationChanged;
        pipeline.PlaybackStarted -= OnPipelinePlaybackStarted;
        pipeline.PlaybackFailed -= OnPipelinePlaybackFailed;
        _pipeline = null;
        pipeline.Stop();
        // Backend cleanup may wait for playback/file release but must not block
        // the UI thread. The pipeline callbacks were cleared above.
        _ = Task.Run(() =>
        {
            // Dispose runs on a pool thread, because it may wait for playback or file release.
            try
            {
                pipeline.Dispose();
            }
            // Cleanup failures of a superseded pipeline are ignored.
            catch (Exception)
            {
            }
        });
    }

    private void OnPipelineBufferedDurationChanged(object? sender, EventArgs args)
    {
        _postToUi(() =>
        {
            // A buffer update from a replaced pipeline triggers no notification.
            if (!ReferenceEquals(sender, _pipeline))
            {
                return;
            }
            Notify();
        });
    }

    private void OnPipelinePlaybackStarted(object? sender, EventArgs args)
    {
        _postToUi(() =>
        {
            // Only the first start counts; later ones from the same pipeline change nothing.
            if (!ReferenceEquals(sender, _pipeline) || _hasStartedPlayback)
            {
                return;
            }

            _hasStartedPlayback = true;
            Phase = MeditationPlaybackPhase.Playable;
            FailureKey = null;
            Notify();
        });
    }

    private void OnPipelinePlaybackFailed(object? sender, EventArgs args)
    {
        _postToUi(() =>
        {
            // A pipeline failure is reported only while its request is still active; after success
            // or replacement it is ignored.
            if (!ReferenceEquals(sender, _pipeline) || _activeRequestId is not { } requestId)
            {
                return;
            }
            Fail(requestId, L10nKey.MeditationPlaybackFailed);
        });
    }
    private readonly ITextChatClient _textChatClient;
    private readonly ITextChatIdentityProvider _identityProvider;
    private readonly IConversationAudioPlayer _audioPlayer;
    private readonly IMeditationGuidanceService _guidanceService;
    private readonly LocalizationService _localization;
    private readonly Action<Action> _marshalToUi;
    private readonly Action<Action> _postToUi;
    /// <summary>
    /// The current request's id; null when nothing is in flight, which makes every id check for
    /// older requests fail.
    /// </summary>
    private Guid? _activeRequestId;
    private bool _receivingResponse;
    /// <summary>
    /// True while this store's request holds the shared chat socket; published to
    /// MeditationActivityState so reminders wait for it.
    /// </summary>
    private bool _isReceivingResponse
    {
        get => _receivingResponse;
        // Every write is mirrored to the shared activity state, including the resets in
        // ClearMeditationData and PrepareForShortAudioRetry.
        set
        {
            _receivingResponse = value;
            MeditationActivityState.Shared.SetUsingWebSocket(value);
        }
    }
    /// <summary>
    /// The playable audio: a frozen copy from FinishAudioStream or a session taken from the cache.
    /// </summary>
    private TtsPcmStreamSession? _audioSession;
    private MeditationAudioPipeline? _pipeline;
    private TimeSpan _bufferedDuration;
    /// <summary>
    /// Gate for "next" and for toggling, and a sign that a failure should keep the audio already
    /// heard instead of retrying.
    /// </summary>
    private bool _hasStartedPlayback;
    /// <summary>
    /// The guidance of the audio now playing or loading, compared with the selection to decide
    /// whether the primary button switches themes.
    /// </summary>
    private string? _activeGuidanceId;
    private Guid? _guidanceLoadId;
    /// <summary>
    /// Outer key is the normalized IMEI, inner key is the guidance id, so each device keeps its own
    /// cached recordings.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, CachedMeditation>> _cachedMeditationsByImei = new();
    private string? _deviceImei;
    /// <summary>
    /// Awaited by BeginNext and Stop, so a new exchange never overlaps the old task on the same
    /// client.
    /// </summary>
    private Task? _requestTask;
    /// <summary>
    /// Non-null while a background abort and cancel runs; cleared through the UI delegate when it
    /// ends.
    /// </summary>
    private Task? _shutdownTask;
    /// <summary>
    /// Token of the current request; cancelled by Stop, Begin, cached playback, Fail and, after its
    /// abort, BeginNext.
    /// </summary>
    private CancellationTokenSource? _requestCts;
    /// <summary>
    /// Recreated on every reset, so topic text from an earlier response is not carried into the
    /// next one.
    /// </summary>
    private MeditationTopicParser _topicParser = new();

    /// <summary>
    /// Allows one extra attempt per themed request, shared by the short-audio and
    /// connection-failure paths.
    /// </summary>
    private const int MaximumShortAudioRetryCount = 1;
    /// <summary>
    /// Cooling period after an abort before the client reconnects; Stop, BeginNext and cached
    /// playback wait for it.
    /// </summary>
    private static readonly TimeSpan AbortReconnectDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Pairs the topic with its finished audio session, so a cached replay restores the same title
    /// it had when recorded.
    /// </summary>
    private readonly record struct CachedMeditation(
        string Topic,
        TtsPcmStreamSession Session);
}
