/*
 * Turns incoming text chat messages and audio frames into TextChatSocketEvent lists, using three
 * flags that only ever go from false to true. Every path that emits Started checks and sets
 * HasStarted first, so Started appears at most once, whether it comes from a start state, the
 * first text or the first audio frame. A stop state marks the stream stopped and calls Finish,
 * which emits Finished only once and only after a stop. Callers handle each returned list in
 * order; an empty list means the input was ignored.
 */
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Conversation
{
    /// <summary>
    /// Tracks native text chat stream terminal edges.
    /// </summary>
    public sealed class TextChatStreamSession
    {
        public bool HasStarted { get; private set; }
        public bool HasStopReceived { get; private set; }
        public bool HasFinished { get; private set; }

        /// <summary>
        /// Handles `tts` messages.
        /// </summary>
        public IReadOnlyList<TextChatSocketEvent> Consume(string type, string? state, string text)
        {
            if (type != TextChatProtocol.ResponseType)
                return Array.Empty<TextChatSocketEvent>();

            switch (state)
            {
                case TextChatProtocol.StartState:
                    // A repeated start, or a start after finishing, is dropped, so a late start
                    // cannot reopen a finished stream.
                    if (HasStarted || HasFinished)
                        return Array.Empty<TextChatSocketEvent>();
                    HasStarted = true;
                    return [new TextChatSocketEvent.Started()];
                case TextChatProtocol.TextState:
                    // Text is dropped once a stop has been received, even if Finish has not yet
                    // run.
                    if (HasStopReceived || HasFinished)
                        return Array.Empty<TextChatSocketEvent>();
                    var sentenceEvents = new List<TextChatSocketEvent>();
                    if (!HasStarted)
                    {
                        HasStarted = true;
                        sentenceEvents.Add(new TextChatSocketEvent.Started());
                    }

                    // An empty text still returns Started if the stream had not started, so the
                    // list may hold Started alone.
                    if (text.Length == 0)
                        return sentenceEvents;

                    sentenceEvents.Add(new TextChatSocketEvent.TextFragment(text));
                    return sentenceEvents;
                case TextChatProtocol.StopState:
                    if (HasStopReceived || HasFinished)
                        return Array.Empty<TextChatSocketEvent>();
                    // Stop sets HasStarted without emitting Started; for example, a stop as the
                    // first message sets both flags, and Finish then returns just [Finished].
                    HasStarted = true;
                    HasStopReceived = true;
                    return Finish();
                default:
                    return Array.Empty<TextChatSocketEvent>();
            }
        }

        /// <summary>
        /// Handles a PCM audio frame.
        /// </summary>
        public IReadOnlyList<TextChatSocketEvent> ConsumeAudio(byte[] data)
        {
            // An empty frame returns nothing and does not mark the stream started.
            if (data.Length == 0)
                return Array.Empty<TextChatSocketEvent>();

            // Audio is not checked against the stop or finish flags, so frames that arrive after a
            // stop still pass through as Audio events.
            if (!HasStarted)
            {
                HasStarted = true;
                return [new TextChatSocketEvent.Started(), new TextChatSocketEvent.Audio(data)];
            }

            return [new TextChatSocketEvent.Audio(data)];
        }

        /// <summary>
        /// Handles a raw OPUS packet, passing it downstream undecoded.
        /// </summary>
        public IReadOnlyList<TextChatSocketEvent> ConsumeOpus(byte[] packet)
        {
            // Same rules as ConsumeAudio: empty packets are dropped, and the first packet also
            // produces Started.
            if (packet.Length == 0)
                return Array.Empty<TextChatSocketEvent>();

            if (!HasStarted)
            {
                HasStarted = true;
                return [new TextChatSocketEvent.Started(), new TextChatSocketEvent.Opus(packet)];
            }

            return [new TextChatSocketEvent.Opus(packet)];
        }

        /// <summary>
        /// Ignores a stop frame for a request that has not started.
        /// </summary>
        public IReadOnlyList<TextChatSocketEvent> ConsumeCurrentRequest(string type, string? state, string text)
        {
            // A stop that arrives before anything has started returns nothing and leaves all flags
            // unchanged, so a later stop for this request can still finish it; any other input is
            // handled by Consume.
            if (type == TextChatProtocol.ResponseType && state == TextChatProtocol.StopState && !HasStarted)
                return Array.Empty<TextChatSocketEvent>();

            return Consume(type, state, text);
        }

        /// <summary>
        /// Finishes a stream once, after a stop has been received.
        /// </summary>
        public IReadOnlyList<TextChatSocketEvent> Finish()
        {
            // Before any stop this returns an empty list, and after the first Finished it also
            // returns empty, so calling it repeatedly is harmless.
            if (!HasStopReceived || HasFinished)
                return Array.Empty<TextChatSocketEvent>();

            HasFinished = true;
            return [new TextChatSocketEvent.Finished()];
        }
    }
}
