// Part of the backend stand-in (see Program.cs): the chat WebSocket, a plain stand-in for the
// conversation service that builds its replies from what it is sent (no language model).
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Concentus;
using Concentus.Enums;
using ZenDesktop.Core.Conversation;
using ZenDesktop.Core.Localization;

namespace ZenDesktop.ServiceStandIn;

/// <summary>
/// The chat socket at the production endpoint's path. It answers from what it is sent, with no
/// language model and no speech recognition: a reply built from the request's text, an audible
/// tone as its speech, the image notices for almanac and fortune prompts, a meditation reply that
/// names its theme, and the quota notice for a device whose AI subscription has expired. The
/// device comes in the TextChatWebSocketClient.DeviceImeiHeader header, and the audio format the
/// client wants in its AudioFormatHeader.
/// </summary>
public static partial class ChatSocketEndpoint
{
    public static void Map(WebApplication app, StandInState state)
    {
        app.Map(new Uri(TextChatProtocol.ProductionEndpoint).AbsolutePath, async context =>
        {
            var imei = TextChatProtocol.NormalizedDeviceImei(context.Request.Headers[TextChatWebSocketClient.DeviceImeiHeader].ToString());
            if (!context.WebSockets.IsWebSocketRequest || imei is null)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var opus = context.Request.Headers[TextChatWebSocketClient.AudioFormatHeader].ToString() == TextChatWebSocketClient.OpusAudioFormat;
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new ChatSession(socket, state, imei, opus).RunAsync(context.RequestAborted);
        });
    }

    /// <summary>
    /// One connection: a receive loop, and at most one reply being sent; a new request replaces the
    /// reply in progress, and an abort ends it with a stop.
    /// </summary>
    private sealed partial class ChatSession(WebSocket socket, StandInState state, string imei, bool opus)
    {
        private const int SampleRate = 24_000;
        private const int PcmFrameBytes = SampleRate * 2 / 4;
        private const int OpusFrameSamples = SampleRate / 50;
        private static readonly TimeSpan ImageGenerationTime = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan MeditationAudio = TimeSpan.FromSeconds(32);
        private static readonly LocalizationService Texts = new(AppLanguage.English);

        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly SortedDictionary<int, byte[]> _voicePackets = [];
        private Reply? _reply;
        private Task _replyTask = Task.CompletedTask;

        public async Task RunAsync(CancellationToken aborted)
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer, aborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var bytes = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Text)
                        Receive(Encoding.UTF8.GetString(bytes));
                    else
                        ReceiveVoicePacket(bytes);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }

            _reply?.Stop(aborted: false);
            try
            {
                await _replyTask;
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
        }

        private void Receive(string text)
        {
            if (!TextChatProtocol.TryDecodeIncoming(text, out var message))
                return;
            if (message.Type == "abort")
                _reply?.Stop(aborted: true);
            else if (message.Type == TextChatProtocol.RequestType && message.State == "2" && message.Text.Trim().Length > 0)
                Start(message.Text.Trim(), isVoice: false);
        }

        /// <summary>
        /// Packets carry a big-endian UInt16 count and index; index 0 begins a new message.
        /// </summary>
        private void ReceiveVoicePacket(byte[] packet)
        {
            if (packet.Length < 4)
                return;
            var count = BinaryPrimitives.ReadUInt16BigEndian(packet);
            var index = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(2));
            if (index == 0)
                _voicePackets.Clear();
            _voicePackets[index] = packet[4..];
            if (_voicePackets.Count < count)
                return;
            var size = _voicePackets.Values.Sum(part => part.Length);
            _voicePackets.Clear();
            Start($"Voice message of {size} bytes", isVoice: true);
        }

        private void Start(string text, bool isVoice)
        {
            _reply?.Stop(aborted: false);
            var reply = new Reply();
            _reply = reply;
            var previous = _replyTask;
            _replyTask = Task.Run(async () =>
            {
                try
                {
                    await previous;
                    await ReplyAsync(text, isVoice, reply);
                }
                catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
                {
                }
            });
        }

        private async Task ReplyAsync(string text, bool isVoice, Reply reply)
        {
            var token = reply.Cancellation.Token;
            try
            {
                if (isVoice)
                    await SendJsonAsync(new { type = "stt", text }, token);
                if (state.ExpiredSubscription(imei) is { } expired)
                {
                    await SendJsonAsync(new
                    {
                        type = AiSubscriptionExpiration.MessageType,
                        name = AiSubscriptionExpiration.SubscriptionName,
                        method = expired == AiSubscriptionExpirationKind.FreeQuota
                            ? AiSubscriptionExpiration.FreeQuota
                            : AiSubscriptionExpiration.RechargeQuota,
                    }, token);
                    return;
                }

                var (sentences, imageKind, isMeditation) = Answer(text);
                var chatId = state.RecordChat(imei, text, string.Concat(sentences));
                await SendJsonAsync(new { type = TextChatProtocol.ResponseType, state = TextChatProtocol.StartState, chatId }, token);
                foreach (var sentence in sentences)
                    await SendJsonAsync(new { type = TextChatProtocol.ResponseType, state = TextChatProtocol.TextState, text = sentence }, token);
                // The audio length is not that of any spoken sentence. It is 0.05 s per character
                // of the reply, clamped to 1–8 s, or 32 s for a meditation, so 60 characters give
                // a 3 s tone.
                var seconds = isMeditation
                    ? MeditationAudio.TotalSeconds
                    : Math.Clamp(sentences.Sum(sentence => sentence.Length) * 0.05, 1, 8);
                var pcm = Tone(seconds, isMeditation ? 220 : 440);
                foreach (var frame in opus ? OpusPackets(pcm) : PcmFrames(pcm))
                    await SendAsync(frame, WebSocketMessageType.Binary, token);
                await SendJsonAsync(new { type = TextChatProtocol.ResponseType, state = TextChatProtocol.StopState }, token);
                if (imageKind is not { } kind)
                    return;
                await SendJsonAsync(new { type = TextChatProtocol.IotType, name = kind.RawValue(), method = TaoistImageGenerationMethods.Started }, token);
                // Image generation here is only a fixed 300 ms wait and then a record of the kind
                // as published for the device; no image is made, and the wait is the same for
                // every kind.
                await Task.Delay(ImageGenerationTime, token);
                state.PublishImage(imei, kind);
                await SendJsonAsync(new { type = TextChatProtocol.IotType, name = kind.RawValue(), method = TaoistImageGenerationMethods.Succeeded }, token);
            }
            catch (OperationCanceledException) when (reply.Aborted)
            {
                await SendJsonAsync(new { type = TextChatProtocol.ResponseType, state = TextChatProtocol.StopState }, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// The reply's sentences, the image kind for almanac and fortune prompts (the quick actions'
        /// and the reminders'), and whether it is a meditation.
        /// </summary>
        private static (string[] Sentences, TaoistConversationImageKind? ImageKind, bool IsMeditation) Answer(string text)
        {
            var chinese = text.Any(character => character is >= '\u4e00' and <= '\u9fff');
            if (StartsWithAny(text, L10nKey.MeditationRequestCommand, L10nKey.CultivationRequestCommand))
            {
                var theme = ThemePattern().Match(text) is { Success: true } match
                    ? match.Groups["theme"].Value.Trim()
                    : chinese ? "放下" : "Letting go";
                return (chinese
                    ? [$"冥想主题为：{theme}。", "请舒适地坐好，放松双肩。", "慢慢吸气，再更慢地呼气。"]
                    : [$"The meditation theme is: {theme}.", " Sit comfortably and let your shoulders drop.", " Breathe in slowly, and breathe out a little longer."],
                    null, true);
            }

            if (StartsWithAny(text, L10nKey.DailyAlmanacPrompt))
            {
                var day = DateTime.Now.ToString("yyyy-MM-dd");
                return (chinese
                    ? [$"今日黄历（{day}）。", "宜：静读、整理居所、探望长辈。", "忌：仓促决断、远行。"]
                    : [$"Today's almanac for {day}.", " Favourable: quiet study, tidying the home, visiting elders.", " Unfavourable: hasty decisions and long journeys."],
                    TaoistConversationImageKind.DailyAlmanac, false);
            }

            if (StartsWithAny(text, L10nKey.DailyFortunePromptFormat, L10nKey.FortuneTellingPromptFormat))
            {
                return (chinese
                    ? ["你今天的运势以稳为主。", "耐心的小步最有收获。", "午后少说多听。"]
                    : ["Your fortune today leans towards steady progress.", " Small, patient steps bring the most.", " In the afternoon, listen more than you speak."],
                    TaoistConversationImageKind.DailyPersonalFortune, false);
            }

            return (chinese
                ? [$"你说：“{text}”。", "先让这个念头安定下来，再去行动。", "呼吸一次，再看看它。"]
                : [$"You said: \u201c{text}\u201d.", " Let that thought settle before you act on it.", " Breathe once, and look at it again."],
                null, false);
        }

        /// <summary>
        /// Whether the text begins as one of the keys' texts does, in either language, up to a
        /// format's first placeholder.
        /// </summary>
        private static bool StartsWithAny(string text, params L10nKey[] keys) =>
            keys.Any(key => Enum.GetValues<AppLanguage>().Any(language =>
            {
                var prefix = Texts.Text(key, language).Split('{')[0].Trim();
                return prefix.Length > 0 && text.StartsWith(prefix, StringComparison.Ordinal);
            }));

        /// <summary>
        /// A sine at a quarter of full scale (RMS about 5,800), 24 kHz mono 16-bit little-endian.
        /// </summary>
        private static byte[] Tone(double seconds, double frequency)
        {
            var samples = (int)(seconds * SampleRate);
            var pcm = new byte[samples * 2];
            for (var index = 0; index < samples; index++)
            {
                var sample = (short)(8192 * Math.Sin(2 * Math.PI * frequency * index / SampleRate));
                BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), sample);
            }

            return pcm;
        }

        private static IEnumerable<byte[]> PcmFrames(byte[] pcm)
        {
            for (var offset = 0; offset < pcm.Length; offset += PcmFrameBytes)
                yield return pcm[offset..Math.Min(pcm.Length, offset + PcmFrameBytes)];
        }

        /// <summary>
        /// One Opus packet per 20 ms frame.
        /// </summary>
        private static IEnumerable<byte[]> OpusPackets(byte[] pcm)
        {
            var encoder = OpusCodecFactory.CreateEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
            var samples = new short[OpusFrameSamples];
            var packet = new byte[1275];
            for (var offset = 0; offset + OpusFrameSamples * 2 <= pcm.Length; offset += OpusFrameSamples * 2)
            {
                for (var index = 0; index < OpusFrameSamples; index++)
                    samples[index] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(offset + index * 2));
                var length = encoder.Encode(samples, OpusFrameSamples, packet, packet.Length);
                yield return packet[..length];
            }
        }

        private Task SendJsonAsync(object value, CancellationToken cancellationToken) =>
            SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), WebSocketMessageType.Text, cancellationToken);

        private async Task SendAsync(byte[] payload, WebSocketMessageType type, CancellationToken cancellationToken)
        {
            // The token is checked between frames only: a send cancelled halfway would abort the
            // socket, and an aborted reply still ends with a stop.
            cancellationToken.ThrowIfCancellationRequested();
            await _sendLock.WaitAsync(CancellationToken.None);
            try
            {
                await socket.SendAsync(payload, type, endOfMessage: true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        [GeneratedRegex(@"(?:theme is|主题为)\s*[:：]\s*(?<theme>.+)$", RegexOptions.IgnoreCase)]
        private static partial Regex ThemePattern();
    }

    /// <summary>
    /// A reply in progress; Stop cancels it, and an abort also ends it with a stop.
    /// </summary>
    private sealed class Reply
    {
        public CancellationTokenSource Cancellation { get; } = new();

        public bool Aborted { get; private set; }

        public void Stop(bool aborted)
        {
            Aborted |= aborted;
            Cancellation.Cancel();
        }
    }
}
