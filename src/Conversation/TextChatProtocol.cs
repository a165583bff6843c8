/*
 * Defines the wire format for the chat WebSocket. It builds outgoing JSON request and abort
 * messages, splits recorded audio into numbered binary packets, and sorts each incoming binary
 * frame into JSON text or raw audio. Incoming JSON text is parsed once by TryDecodeIncoming into
 * an IncomingChatMessage, which DecodeEvents, SubscriptionExpiration and ImageGenerationEvent then
 * interpret. Streaming state that spans frames lives in the TextChatStreamSession the caller
 * passes to DecodeEvents. Timeouts and chunk sizes the client uses are kept here as shared values.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace ZenDesktop.Core.Conversation;

/// <summary>Shared protocol constants and pure JSON helpers for the text-message WebSocket.</summary>
public static class TextChatProtocol
{
    public const string ResponseType = "tts";

    public const string StartState = "start";

    public const string TextState = "sentence_start";

    public const string StopState = "stop";

    public const string HeartbeatResponse = "Pioneer_Heartbeat_Response";
    public const string RequestType = "listen";
    public const string ErrorState = "error";
    public const string IotType = "iot";

    /// <summary>
    /// Maximum payload per voice packet, 32,768 bytes; the 4-byte header is added on top of this.
    /// </summary>
    public const int VoiceChunkSize = 32 * 1024;

    public const string ProductionEndpoint = "wss://chat.example:10143/pioneer/wechat-applet/ws";

    public static string EncodedAbortText()
    {
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes its buffered output into the
        // stream before ToArray reads it; reading inside the block could give incomplete bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("type", "abort");
            writer.WriteEndObject();
        }

        // Produces the compact object {"type":"abort"}.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string EncodedRequestText(string text)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("type", RequestType);
            // The request pairs the listen type with a numeric state of 2, and the writer
            // JSON-escapes the text value.
            writer.WriteNumber("state", 2);
            writer.WriteString("text", text);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static IReadOnlyList<byte[]> VoicePackets(byte[] audioData, int chunkSize = VoiceChunkSize)
    {
        // Empty audio or a non-positive chunk size yields no packets rather than an error.
        if (audioData.Length == 0 || chunkSize <= 0)
        {
            return [];
        }

        // Example: 70,000 bytes at 32,768 per chunk gives ceil(2.14) = 3 packets, and the last one
        // holds 70,000 − 65,536 = 4,464 bytes.
        var chunkCount = (int)Math.Ceiling(audioData.Length / (double)chunkSize);
        // The header stores the count and index as 16-bit values, so audio that needs more than
        // 65,535 packets is rejected with an empty list.
        if (chunkCount > ushort.MaxValue)
        {
            return [];
        }

        var packets = new List<byte[]>(chunkCount);
        for (var index = 0; index < chunkCount; index++)
        {
            var offset = index * chunkSize;
            var current = Math.Min(chunkSize, audioData.Length - offset);
            var packet = new byte[4 + current];
            // Each packet starts with the total packet count and then the zero-based index, both
            // big-endian, followed by the payload at offset 4.
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(0, 2), (ushort)chunkCount);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2, 2), (ushort)index);
            Buffer.BlockCopy(audioData, offset, packet, 4, current);
            packets.Add(packet);
        }

        return packets;
    }

    public static Uri? MakeRequestUri(string deviceImei, string? endpoint = null)
    {
        // deviceImei must be non-null; a blank or whitespace-only value yields null.
        var value = deviceImei.Trim();
        if (value.Length == 0)
        {
            return null;
        }

        // new Uri throws UriFormatException if the chosen endpoint string is not an absolute URI.
        return new Uri(endpoint ?? ProductionEndpoint, UriKind.Absolute);
    }

    public static string? NormalizedDeviceImei(string? deviceImei)
    {
        // Null, empty and whitespace-only input all normalise to null; otherwise the trimmed value
        // is returned.
        var value = deviceImei?.Trim() ?? "";
        return value.Length > 0 ? value : null;
    }

    public static string? TextFrame(byte[]? binary, string? text)
    {
        // A frame that arrived as text is passed through unchanged, without parsing.
        if (text is not null)
        {
            return text;
        }

        if (binary is null || binary.Length == 0)
        {
            return null;
        }

        // A binary frame counts as text only when the whole payload, or the payload after one 0x01
        // prefix byte, is a valid UTF-8 JSON object; for example 01 7B 7D returns "{}".
        if (TryDecodeJsonObject(binary, 0, out var exact))
        {
            return exact;
        }

        if (binary[0] == 0x01 && TryDecodeJsonObject(binary, 1, out var prefixed))
        {
            return prefixed;
        }

        return null;
    }

    public static byte[]? AudioFrame(byte[]? binary, string? text)
    {
        if (text is not null || binary is null || binary.Length == 0)
        {
            return null;
        }

        // These checks mirror TextFrame, so each non-empty binary frame is classified as exactly
        // one of text or audio; text frames and null or empty payloads are never audio.
        if (TryDecodeJsonObject(binary, 0, out _))
        {
            return null;
        }

        if (binary[0] == 0x01 && TryDecodeJsonObject(binary, 1, out _))
        {
            return null;
        }

        return binary;
    }

    private static bool TryDecodeJsonObject(byte[] data, int offset, out string json)
    {
        json = "";
        // A '{' is required at the offset before any decoding is tried; an offset that is negative
        // or at or past the end also fails.
        if (offset < 0 || offset >= data.Length || data[offset] != (byte)'{')
        {
            return false;
        }

        try
        {
            // StrictUtf8 throws DecoderFallbackException on invalid byte sequences instead of
            // substituting characters, and the parse must consume every remaining byte as one JSON
            // value.
            var text = StrictUtf8.GetString(data, offset, data.Length - offset);
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            json = text;
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses a fresh session for each call, so no streaming state carries over between frames.
    /// </summary>
    public static IReadOnlyList<TextChatSocketEvent> DecodeEvents(string textFrame)
        => DecodeEvents(textFrame, new TextChatStreamSession());

    /// <summary>
    /// Decodes one server JSON frame into UI events using a caller-owned stream
    /// session. Transcriptions are terminal events and never accumulate.
    /// </summary>
    public static IReadOnlyList<TextChatSocketEvent> DecodeEvents(
        string textFrame, TextChatStreamSession session)
    {
        if (!TryDecodeIncoming(textFrame, out var message))
        {
            return [];
        }

        var events = new List<TextChatSocketEvent>();
        // A recognised image-generation IoT message produces only that event and skips chat id and
        // text handling.
        if (ImageGenerationEvent(message) is { } imageEvent)
        {
            events.Add(imageEvent);
            return events;
        }

        // When present, the chat item id event comes before any text or transcription event from
        // the same frame.
        if (message.ChatItemId is not null)
        {
            events.Add(new TextChatSocketEvent.ChatItemId(message.ChatItemId));
        }

        // Speech-to-text results are returned directly and bypass the session; an empty
        // transcription adds nothing.
        if (message.Type == "stt")
        {
            if (message.Text.Length > 0)
            {
                events.Add(new TextChatSocketEvent.Transcription(message.Text));
            }

            return events;
        }

        // Every other message type is passed with its state and text to the caller's session,
        // which decides which events to produce.
        events.AddRange(session.Consume(message.Type, message.State, message.Text));
        return events;
    }

    /// <summary>
    /// Returns null for frames that fail to parse; otherwise the type plus the IoT name and method
    /// decide the expiration kind.
    /// </summary>
    public static AiSubscriptionExpirationKind? SubscriptionExpiration(string textFrame)
        => TryDecodeIncoming(textFrame, out var message)
            ? AiSubscriptionExpiration.TryParse(
                message.Type, message.IotName, message.IotMethod)
            : null;

    /// <summary>
    /// Matches only when the type is iot and both the name and the method parse; any missing or
    /// unknown part yields null.
    /// </summary>
    public static TextChatSocketEvent.TaoistImageGeneration? ImageGenerationEvent(IncomingChatMessage message)
        => message.Type is IotType
           && TaoistConversationImageKinds.TryParse(message.IotName, out var kind)
           && TaoistImageGenerationMethods.TryParse(message.IotMethod, out var method)
            ? new TextChatSocketEvent.TaoistImageGeneration(kind, method)
            : null;

    public static bool TryDecodeIncoming(string text, out IncomingChatMessage message)
    {
        message = null!;

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // A message without a string type is rejected; every other field is optional.
            if (!root.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String
                || typeElement.GetString() is not { } type)
            {
                return false;
            }

            var state = "";
            if (root.TryGetProperty("state", out var stateElement))
            {
                // Integer states become invariant-culture text, so {"state":2} becomes "2";
                // fractional numbers, numbers outside the Int64 range and other kinds become
                // empty.
                state = stateElement.ValueKind switch
                {
                    JsonValueKind.String => stateElement.GetString() ?? "",
                    JsonValueKind.Number when stateElement.TryGetInt64(out var number) =>
                        number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    _ => "",
                };
            }

            var responseText = "";
            if (root.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
            {
                responseText = textElement.GetString() ?? "";
            }

            message = new IncomingChatMessage(
                type,
                state,
                responseText,
                DecodeIdentifier(root),
                ReadString(root, "name"),
                ReadString(root, "method"));
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON reports failure instead of throwing.
            return false;
        }
    }

    private static string? DecodeIdentifier(JsonElement root)
    {
        // Keys are tried in this order, covering camel-case and snake-case spellings, and the
        // first usable value wins.
        foreach (var name in new[]
                 {
                     "chatId",
                     "chat_id",
                     "sessionItemId",
                     "session_item_id",
                     "messageId",
                     "message_id",
                     "id",
                 })
        {
            if (!root.TryGetProperty(name, out var element))
            {
                continue;
            }

            // Whitespace-only strings and non-integer numbers are skipped and the search goes on;
            // for example {"chat_id":" ","id":7} yields "7".
            if (element.ValueKind == JsonValueKind.String)
            {
                var value = element.GetString()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            else if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number))
            {
                return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return null;
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // Null when the property is absent or is not a string, for example a number.
        return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;
    }

    /// <summary>
    /// The second constructor argument makes decoding throw on invalid bytes, which
    /// TryDecodeJsonObject relies on to reject binary frames that are not text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan ImageAnnouncementGrace = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan AudioDrainSilence = TimeSpan.FromSeconds(0.5);
    public static readonly TimeSpan MaximumAudioDrain = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan ImageStatusTimeout = TimeSpan.FromMinutes(30);
}

/// <summary>
/// Parsed form of one incoming frame: State and Text default to empty strings, while ChatItemId,
/// IotName and IotMethod are null when absent.
/// </summary>
public sealed record IncomingChatMessage(
    string Type,
    string State,
    string Text,
    string? ChatItemId,
    string? IotName,
    string? IotMethod);
