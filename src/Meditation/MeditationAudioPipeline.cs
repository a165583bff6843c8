/*
 * Takes a stream of Opus packets or raw PCM chunks, decodes it on one background thread and feeds
 * a memory-backed player on a second one. Callers queue data with EnqueueOpus or EnqueuePcm and
 * then call MarkReceiveFinished. The decode thread adds each decoded chunk to a retained PCM
 * record and passes it to the play queue. The play thread gathers a preroll, skips leading quiet
 * audio when the data came from Opus, starts the player, and then appends each later chunk. The
 * outcome is settled once through the playback-decision task and through events sent via postToUi,
 * while Stop and Dispose end both threads.
 */
using System.Collections.Concurrent;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Meditation;

public sealed class MeditationAudioPipeline : IDisposable
{
    /// <summary>
    /// These events are raised through Post, so they run wherever the postToUi delegate sends them,
    /// and a throwing handler or delegate is swallowed.
    /// </summary>
    public event EventHandler? BufferedDurationChanged;
    public event EventHandler? PlaybackStarted;
    public event EventHandler? PlaybackFailed;

    private readonly IOpusPacketDecoder _decoder;
    private readonly IConversationAudioPlayer _player;
    private readonly Action<Action> _postToUi;
    private readonly Action? _preparePlayback;
    private readonly Guid _streamId;
    /// <summary>
    /// Only the decode thread consumes this queue, and an item with IsEnd set ends decoding even if
    /// data was queued behind it.
    /// </summary>
    private readonly BlockingCollection<ReceiveItem> _receiveQueue = new();
    /// <summary>
    /// Carries decoded PCM from the decode thread to the play thread, which keeps chunks in decode
    /// order.
    /// </summary>
    private readonly BlockingCollection<PlayItem> _playQueue = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Settled at most once: true only when the player reports playing after the preroll, and false
    /// on stop, decode failure, a player that did not start, or a stream too short for the preroll.
    /// </summary>
    private readonly TaskCompletionSource<bool> _playbackDecision = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _decodeCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds every decoded byte, including leading quiet audio; SnapshotPcm hides the part recorded
    /// in _leadingDiscardBytes.
    /// </summary>
    private readonly MemoryStream _pcm = new();
    private readonly object _pcmGate = new();
    /// <summary>
    /// Each player call checks the stop flag inside this lock, so the call and the check cannot
    /// interleave with another player call.
    /// </summary>
    private readonly object _playerGate = new();
    private readonly Thread _decodeThread;
    private readonly Thread _playThread;
    /// <summary>
    /// The cast truncates the threshold to whole seconds before multiplying, so a 2.5-second
    /// threshold yields two seconds of bytes.
    /// </summary>
    private static readonly int PrerollByteCount = (int)TtsPcmStreamSession.StreamingThreshold.TotalSeconds * TtsPcmStreamSession.BytesPerSecond;
    /// <summary>
    /// Compared against a mean square, so the test is against 800 × 800 = 640000.
    /// </summary>
    private const double MusicStartRmsThreshold = 800.0;
    private const int MusicStartConsecutiveSeconds = 2;
    /// <summary>
    /// Only ever increased in this class, so BufferedDuration covers all audio decoded so far,
    /// including discarded leading audio.
    /// </summary>
    private int _bufferedBytes;
    /// <summary>
    /// Written once, when the music start is found, with the byte offset dropped from the front of
    /// the preroll.
    /// </summary>
    private int _leadingDiscardBytes;
    /// <summary>
    /// The int flags let Interlocked.Exchange make MarkReceiveFinished and Stop run their bodies
    /// only once.
    /// </summary>
    private int _receiveFinished;
    private int _stopped;

    public MeditationAudioPipeline(
        IConversationAudioPlayer player,
        Guid streamId,
        Action<Action> postToUi,
        IOpusPacketDecoder? decoder = null,
        Action? preparePlayback = null)
    {
        _player = player;
        _streamId = streamId;
        _postToUi = postToUi;
        _preparePlayback = preparePlayback;
        _decoder = decoder ?? new ConcentusOpusDecoder();
        // Both threads start in the constructor, and IsBackground stops them from keeping the
        // process alive.
        _decodeThread = new Thread(DecodeLoop) { IsBackground = true, Name = "MeditationOpusDecode" };
        _playThread = new Thread(PlayLoop) { IsBackground = true, Name = "MeditationPcmPlay" };
        _decodeThread.Start();
        _playThread.Start();
    }

    public Guid StreamId => _streamId;
    public TimeSpan BufferedDuration => TimeSpan.FromSeconds(Math.Max(0, Volatile.Read(ref _bufferedBytes)) / (double)TtsPcmStreamSession.BytesPerSecond);

    public bool EnqueueOpus(byte[] packet) => EnqueueReceive(packet, isOpus: true);
    public bool EnqueuePcm(byte[] pcm) => EnqueueReceive(pcm, isOpus: false);

    public void MarkReceiveFinished()
    {
        // Exchange makes sure that only one end marker is ever queued.
        if (Interlocked.Exchange(ref _receiveFinished, 1) != 0)
            return;
        // The end marker goes through the same queue as the data, so it arrives after every chunk
        // accepted before it.
        TryAddReceive(new ReceiveItem(Array.Empty<byte>(), false, true));
    }

    public Task WaitForDecodeCompletedAsync(CancellationToken cancellationToken = default) => _decodeCompleted.Task.WaitAsync(cancellationToken);
    public Task<bool> WaitForPlaybackDecisionAsync(CancellationToken cancellationToken = default) => _playbackDecision.Task.WaitAsync(cancellationToken);
    /// <summary>
    /// Reads Result only after checking for successful completion, so it never blocks.
    /// </summary>
    public bool PlaybackHasStarted => _playbackDecision.Task.IsCompletedSuccessfully && _playbackDecision.Task.Result;

    public byte[] SnapshotPcm()
    {
        lock (_pcmGate)
        {
            var all = _pcm.ToArray();
            // Clamped to the snapshot length so that Span slicing cannot go out of range.
            var discard = Math.Min(Math.Max(0, Volatile.Read(ref _leadingDiscardBytes)), all.Length);
            return discard == 0 ? all : all.AsSpan(discard).ToArray();
        }
    }

    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
            return;
        try
        {
            // Cancelling wakes both threads that block in GetConsumingEnumerable.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Dispose has raced ahead of the UI-thread stop request.
        }
        MarkReceiveFinished();
        // Completing both queues makes later TryAdd calls fail and ends the consuming loops.
        try { _receiveQueue.CompleteAdding(); } catch (InvalidOperationException) { }
        try { _playQueue.CompleteAdding(); } catch (InvalidOperationException) { }
        // Settling both tasks here keeps awaiters from hanging when the threads are still blocked
        // or have already exited.
        _playbackDecision.TrySetResult(false);
        _decodeCompleted.TrySetResult();
    }

    public void Dispose()
    {
        // Dispose can run from a worker thread when an event handler calls it.
        Stop();
        // Never join from a worker itself; it would wait for the current
        // callback forever.
        if (!ReferenceEquals(Thread.CurrentThread, _decodeThread))
            _decodeThread.Join(2000);
        if (!ReferenceEquals(Thread.CurrentThread, _playThread))
            _playThread.Join(2000);
        // The queues are disposed only after the joins, each limited to two seconds, have returned
        // or timed out.
        _receiveQueue.Dispose();
        _playQueue.Dispose();
        _cts.Dispose();
        // Release the per-stream Opus decoder once the streaming session ends.
        _decoder.FinishStream(_streamId);
        lock (_pcmGate)
        {
            _pcm.Dispose();
        }
    }

    private bool EnqueueReceive(byte[] data, bool isOpus)
    {
        // Returns false instead of queueing, so the caller learns the data was dropped after Stop
        // or MarkReceiveFinished.
        if (data.Length == 0 || Volatile.Read(ref _stopped) != 0 || Volatile.Read(ref _receiveFinished) != 0)
            return false;
        return TryAddReceive(new ReceiveItem(data, isOpus, false));
    }

    private bool TryAddReceive(ReceiveItem item)
    {
        try
        {
            // TryAdd on a completed collection throws InvalidOperationException, which is turned
            // into false below.
            return _receiveQueue.TryAdd(item);
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private void DecodeLoop()
    {
        try
        {
            foreach (var item in _receiveQueue.GetConsumingEnumerable(_cts.Token))
            {
                if (item.IsEnd || _cts.IsCancellationRequested)
                    break;
                // Raw PCM passes through unchanged; only Opus packets go through the per-stream
                // decoder.
                var pcm = item.IsOpus ? _decoder.Decode(item.Data, _streamId) : item.Data;
                if (pcm.Length == 0)
                    continue;
                // The lock is needed because SnapshotPcm may read the stream from another thread.
                lock (_pcmGate) _pcm.Write(pcm, 0, pcm.Length);
                Interlocked.Add(ref _bufferedBytes, pcm.Length);
                Post(() => BufferedDurationChanged?.Invoke(this, EventArgs.Empty));
                // The play queue is unbounded, so the token here mainly turns a cancelled add into
                // OperationCanceledException.
                _playQueue.Add(new PlayItem(pcm, false, item.IsOpus), _cts.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        catch (Exception)
        {
            // Any other failure, such as a decoder exception, settles the decision as false and
            // raises PlaybackFailed.
            _playbackDecision.TrySetResult(false);
            Post(() => PlaybackFailed?.Invoke(this, EventArgs.Empty));
        }
        finally
        {
            // The end marker is sent on every exit path so the play thread can finish; after Stop
            // the queue is already completed and the add throws, which is ignored.
            try { _playQueue.Add(new PlayItem(Array.Empty<byte>(), true, false)); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            try { _playQueue.CompleteAdding(); } catch (InvalidOperationException) { }
            _decoder.FinishStream(_streamId);
            _decodeCompleted.TrySetResult();
        }
    }

    private void PlayLoop()
    {
        // Preroll state is local to the play thread and needs no locking.
        var prerollChunks = new List<byte[]>();
        var prerollBytes = 0;
        var sawBinaryOpus = false;
        var playbackStarted = false;
        try
        {
            foreach (var item in _playQueue.GetConsumingEnumerable(_cts.Token))
            {
                if (_cts.IsCancellationRequested || Volatile.Read(ref _stopped) != 0)
                    break;
                if (item.IsEnd)
                {
                    if (playbackStarted)
                        break;
                    // On end, a preroll shorter than PrerollByteCount is never played, and a long
                    // one gets a last start attempt.
                    if (prerollBytes >= PrerollByteCount)
                        playbackStarted = StartPlayback(prerollChunks, prerollBytes, sawBinaryOpus);
                    else
                        _playbackDecision.TrySetResult(false);
                    break;
                }

                if (playbackStarted)
                {
                    AppendChunk(item.Pcm);
                    continue;
                }
                prerollChunks.Add(item.Pcm);
                prerollBytes += item.Pcm.Length;
                sawBinaryOpus |= item.IsOpus;
                // When no music start is found yet, this returns false and is retried after every
                // later chunk over the whole growing preroll. A player that did not start has
                // decided playback as failed, and nothing more is handed to it.
                if (prerollBytes >= PrerollByteCount)
                    playbackStarted = StartPlayback(prerollChunks, prerollBytes, sawBinaryOpus);
                // The decision can also be settled by Stop, by a decode failure or by
                // StartPlayback; in each case collecting stops.
                if (!playbackStarted && _playbackDecision.Task.IsCompleted)
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        finally
        {
            // This is a no-op when the decision is already settled, and otherwise reports whether
            // the player started.
            _playbackDecision.TrySetResult(playbackStarted);
        }
    }

    private bool StartPlayback(List<byte[]> chunks, int byteCount, bool discardLeadingLowLevelAudio)
    {
        var preroll = Combine(chunks, byteCount);
        if (discardLeadingLowLevelAudio)
        {
            // Only preroll that contains Opus-decoded audio is scanned for a music start; pure PCM
            // input plays from its first byte.
            var offset = FindMusicStartByteOffset(preroll);
            // Until the decoded PCM reaches the music body, keep the preroll
            // unplayed and keep collecting more audio behind it.
            if (offset is null)
                return false;
            // The preroll is the front of _pcm in the same order, so the same offset trims
            // SnapshotPcm.
            Volatile.Write(ref _leadingDiscardBytes, offset.Value);
            preroll = preroll.AsSpan(offset.Value).ToArray();
        }
        // Cleared only on the start path; when no music start is found, the chunks are kept for
        // the next retry.
        chunks.Clear();
        MeditationAudioDiagnostics.SavePreroll(_streamId, preroll);

        // Attach the output before the first memory chunk.
        try { _preparePlayback?.Invoke(); } catch (Exception) { }

        bool playing;
        lock (_playerGate)
        {
            // When Stop ran during the preroll work, the player is not touched and the caller sees
            // false.
            if (Volatile.Read(ref _stopped) != 0)
                return false;
            _player.ToggleMemory(_streamId, preroll, isFinal: false);
            playing = _player.IsPlaying;
        }

        if (!playing)
        {
            _playbackDecision.TrySetResult(false);
            Post(() => PlaybackFailed?.Invoke(this, EventArgs.Empty));
            return false;
        }

        _playbackDecision.TrySetResult(true);
        Post(() => PlaybackStarted?.Invoke(this, EventArgs.Empty));
        return true;
    }

    private void AppendChunk(byte[] pcm)
    {
        if (pcm.Length == 0)
            return;
        lock (_playerGate)
        {
            if (Volatile.Read(ref _stopped) != 0)
                return;
            _player.AppendMemoryChunk(_streamId, pcm, isFinal: false);
        }
    }

    private void Post(Action action)
    {
        try { _postToUi(action); }
        catch (Exception) { }
    }

    private static byte[] Combine(List<byte[]> chunks, int byteCount)
    {
        // byteCount must equal the sum of the chunk lengths, which PlayLoop keeps in prerollBytes.
        var output = new byte[byteCount];
        var offset = 0;
        foreach (var chunk in chunks)
        {
            Buffer.BlockCopy(chunk, 0, output, offset, chunk.Length);
            offset += chunk.Length;
        }
        return output;
    }

    // Music starts at the first of two consecutive 48000-byte blocks whose
    // mean-square amplitude is at least 800 squared.
    private static int? FindMusicStartByteOffset(byte[] pcm)
    {
        const int bytesPerSecond = TtsPcmStreamSession.BytesPerSecond;
        var seconds = pcm.Length / bytesPerSecond;
        var consecutive = 0;
        // A trailing partial second is not scanned until more audio makes it whole.
        for (var second = 0; second < seconds; second++)
        {
            var offset = second * bytesPerSecond;
            var end = offset + bytesPerSecond;
            double sum = 0;
            var samples = 0;
            for (var i = offset; i + 1 < end; i += 2)
            {
                // Samples are read as signed 16-bit little-endian values.
                var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
                sum += (double)sample * sample;
                samples++;
            }
            var mean = samples == 0 ? 0 : sum / samples;
            consecutive = mean >= MusicStartRmsThreshold * MusicStartRmsThreshold
                ? consecutive + 1 : 0;
            if (consecutive >= MusicStartConsecutiveSeconds)
                return (second - MusicStartConsecutiveSeconds + 1) * bytesPerSecond;
        }
        return null;
    }

    /// <summary>
    /// IsEnd items carry an empty array and only mark where the stream stops.
    /// </summary>
    private readonly record struct ReceiveItem(byte[] Data, bool IsOpus, bool IsEnd);
    private readonly record struct PlayItem(byte[] Pcm, bool IsEnd, bool IsOpus);
}
