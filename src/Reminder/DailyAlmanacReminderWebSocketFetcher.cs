/*
 * Fetches a daily almanac text, with an optional image, over a chat WebSocket client shared
 * between fetches. FetchAsync lets one fetch run at a time, then waits until no chat or meditation
 * card is using the socket. It streams the reply text, and only when a matching image-success
 * event arrives does it poll the image API and download the bytes. CancelAsync resets the
 * in-progress flag, advances a generation counter and discards and aborts the shared client. The
 * generation counter keeps an older fetch that finishes late from releasing the slot of a newer
 * one.
 */
using System.Net.Http;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Reminder;

/// <summary>
/// WebSocket 每日黄历提醒的获取结果。
/// </summary>
public sealed record DailyAlmanacReminderFetchResult(
    string Text,
    TaoistConversationImageInfo? ImageInfo,
    byte[]? ImageData);

/// <summary>
/// 通过共享 WebSocket 聊天通道获取每日黄历的实现。
/// 复用同一个聊天客户端发送文字，轮询配图 API，下载图片数据。
/// </summary>
public sealed class DailyAlmanacReminderWebSocketFetcher : IDailyAlmanacReminderFetching
{
    private readonly Func<ITextChatClient> _makeTextChatClient;
    private readonly ITextChatIdentityProvider _identityProvider;
    private readonly ITaoistConversationImageProvider _imageProvider;
    private readonly HttpClient _httpClient;
    private readonly TaoistImagePollingConfiguration _imagePollingConfiguration;
    private readonly IReminderSocketIdleChecker _idleChecker;
    /// <summary>
    /// Guards _sharedTextChatClient, _isFetchInProgress and _fetchGeneration.
    /// </summary>
    private readonly object _gate = new();
    private ITextChatClient? _sharedTextChatClient;
    private bool _isFetchInProgress;
    /// <summary>
    /// Advanced only by CancelAsync. Each fetch records the value it held when it took the
    /// in-progress flag.
    /// </summary>
    private int _fetchGeneration;

    public DailyAlmanacReminderWebSocketFetcher(
        Func<ITextChatClient> makeTextChatClient,
        ITextChatIdentityProvider identityProvider,
        ITaoistConversationImageProvider imageProvider,
        HttpClient httpClient,
        TaoistImagePollingConfiguration? imagePollingConfiguration = null,
        IReminderSocketIdleChecker? idleChecker = null)
    {
        _makeTextChatClient = makeTextChatClient;
        _identityProvider = identityProvider;
        _imageProvider = imageProvider;
        _httpClient = httpClient;
        _imagePollingConfiguration = imagePollingConfiguration ?? TaoistImagePollingConfiguration.Production;
        _idleChecker = idleChecker ?? AppReminderSocketIdleChecker.Shared;
    }

    public async Task<DailyAlmanacReminderFetchResult> FetchAsync(
        string prompt,
        TaoistConversationImageKind imageKind,
        CancellationToken cancellationToken = default)
    {
        int generation;
        // Polls every 200 ms until the flag is free. Cancellation here throws before the flag is
        // taken, so the finally block below is not involved.
        while (true)
        {
            lock (_gate)
            {
                if (!_isFetchInProgress)
                {
                    _isFetchInProgress = true;
                    generation = _fetchGeneration;
                    break;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // No timeout applies to this wait. Only cancellation ends it while the socket stays
            // busy.
            while (_idleChecker.IsExternalSocketBusy)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }

            string deviceImei = await _identityProvider.CurrentTextChatDeviceImeiAsync(cancellationToken).ConfigureAwait(false);
            // An empty or whitespace identifier fails with MissingDeviceImei. The finally block
            // still releases the flag.
            if (string.IsNullOrWhiteSpace(deviceImei))
            {
                throw new TextChatSocketException(TextChatSocketErrorKind.MissingDeviceImei);
            }

            ITextChatClient client;
            lock (_gate)
            {
                // The client is created lazily once and reused by later fetches until CancelAsync
                // clears it.
                _sharedTextChatClient ??= _makeTextChatClient();
                client = _sharedTextChatClient;
            }

            string responseText = string.Empty;
            bool imageSucceeded = false;

            await client.SendTextAsync(
                prompt,
                deviceImei,
                evt =>
                {
                    switch (evt)
                    {
                        // Fragments are appended in the order the callback receives them.
                        case TextChatSocketEvent.TextFragment fragment:
                            responseText += fragment.Fragment;
                            break;
                        // Only a success event for the requested image kind counts. Events for
                        // other kinds, and other methods, are ignored.
                        case TextChatSocketEvent.TaoistImageGeneration imageEvent
                            when imageEvent.Kind == imageKind
                                && imageEvent.Method == TaoistImageGenerationMethod.Succeeded:
                            imageSucceeded = true;
                            break;
                    }

                    return Task.CompletedTask;
                },
                cancellationToken).ConfigureAwait(false);

            string normalizedText = DailyAlmanacReminderText.RemovingThinkingPreface(responseText);
            // An empty normalized reply is an error even when an image event succeeded.
            if (normalizedText.Length == 0)
            {
                throw new TextChatSocketException(TextChatSocketErrorKind.InvalidResponse);
            }

            // Without a success event, polling is skipped and the result holds only text.
            if (!imageSucceeded)
            {
                return new DailyAlmanacReminderFetchResult(normalizedText, null, null);
            }

            var imageInfo = await PollForImageAsync(imageKind, deviceImei, cancellationToken).ConfigureAwait(false);

            byte[]? imageData = null;
            // A failed download is swallowed. The result then keeps imageInfo but has null image
            // data.
            if (imageInfo?.NormalizedImageUrl is { } imageUrl)
            {
                try
                {
                    imageData = await _httpClient.GetByteArrayAsync(imageUrl, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    imageData = null;
                }
            }

            return new DailyAlmanacReminderFetchResult(normalizedText, imageInfo, imageData);
        }
        finally
        {
            // Runs on every exit path, including exceptions, so a waiting caller can proceed. After
            // CancelAsync the flag belongs to the fetches that came after it and is left alone.
            lock (_gate)
            {
                // Example: fetch A takes the flag at generation 0. CancelAsync raises the
                // generation to 1, and fetch B takes the flag at 1. When A ends, 0 differs from 1,
                // so B keeps its flag.
                if (generation == _fetchGeneration)
                {
                    _isFetchInProgress = false;
                }
            }
        }
    }

    public async Task CancelAsync()
    {
        ITextChatClient? client;
        lock (_gate)
        {
            // Clearing the flag lets a waiting fetch start at once, even while the cancelled fetch
            // may still be unwinding.
            _isFetchInProgress = false;
            _fetchGeneration++;
            client = _sharedTextChatClient;
            _sharedTextChatClient = null;
        }

        if (client is null) return;

        // The client was detached under the lock, so both awaits run outside it and touch only the
        // old client.
        await client.AbortActiveRequestAsync().ConfigureAwait(false);
        await client.CancelActiveRequestAsync().ConfigureAwait(false);
    }

    private async Task<TaoistConversationImageInfo?> PollForImageAsync(
        TaoistConversationImageKind kind,
        string deviceImei,
        CancellationToken cancellationToken)
    {
        var configuration = _imagePollingConfiguration;
        // The deadline is fixed before the initial delay, so that delay counts against the
        // timeout.
        var deadline = DateTimeOffset.Now.Add(configuration.Timeout);

        if (configuration.InitialDelay > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(configuration.InitialDelay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation yields null instead of throwing, so FetchAsync still returns its
                // text result.
                return null;
            }
        }

        while (!cancellationToken.IsCancellationRequested && DateTimeOffset.Now < deadline)
        {
            try
            {
                var imageInfo = await _imageProvider.FetchTaoistConversationImageAsync(kind, deviceImei, cancellationToken).ConfigureAwait(false);
                // Responses without a URL and failed requests are both retried until the deadline.
                if (imageInfo.NormalizedImageUrl is not null)
                {
                    return imageInfo;
                }
            }
            catch (Exception)
            {
            }

            TimeSpan remainingTime = deadline - DateTimeOffset.Now;
            if (remainingTime <= TimeSpan.Zero) break;

            // The interval is clamped to at least 50 ms and at most the remaining time. For
            // example, a 10 ms setting with 30 ms left becomes 50 ms, then 30 ms.
            TimeSpan intervalToUse = configuration.PollInterval;
            if (intervalToUse < TimeSpan.FromMilliseconds(50)) intervalToUse = TimeSpan.FromMilliseconds(50);
            if (intervalToUse > remainingTime) intervalToUse = remainingTime;

            try
            {
                await Task.Delay(intervalToUse, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        // Reached on timeout or when cancellation is observed at the loop check.
        return null;
    }
}
