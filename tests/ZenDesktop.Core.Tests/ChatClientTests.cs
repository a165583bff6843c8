/*
 * Exercises TextChatWebSocketClient against ScriptedChatServer, an HttpListener-based WebSocket
 * server. That server runs a script for each connection and records the device IMEI and
 * audio-format headers every connection arrived with. The SendAsync helper collects each event the
 * client raises and can also react to it, which lets tests abort or cancel mid-reply. The recorded
 * headers give one entry per connection, so their counts show when the client reused a connection
 * and when it opened a new one. The tests cover refusals before and at connect time, faults during
 * a reply, connection reuse, abort and cancel, and Opus mode.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using ZenDesktop.Core.Conversation;

namespace ZenDesktop.Core.Tests;

/// <summary>
/// TextChatWebSocketClient's rules and error paths, against a small scripted server where the
/// stand-in cannot produce the case.
/// </summary>
public sealed class ChatClientTests
{
    private const string Imei = "860000000000001";

    /// <summary>
    /// The last argument is the reply deadline, which the silence case shortens to half a second.
    /// </summary>
    private static TextChatWebSocketClient Client(string endpoint, double responseSeconds = 10) =>
        new(new TextChatWebSocketConfiguration(endpoint, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(responseSeconds)));

    private static async Task<List<TextChatSocketEvent>> SendAsync(
        TextChatWebSocketClient client, string text = "hi", string imei = Imei, Func<TextChatSocketEvent, Task>? alsoOnEvent = null)
    {
        var events = new List<TextChatSocketEvent>();
        // Each event is recorded before alsoOnEvent runs, so a callback that aborts or cancels
        // finds its own event already in the list.
        await client.SendTextAsync(text, imei, async socketEvent =>
        {
            events.Add(socketEvent);
            if (alsoOnEvent is not null)
                await alsoOnEvent(socketEvent);
        });
        return events;
    }

    [Fact]
    public async Task ABlankImeiIsRefusedBeforeConnecting()
    {
        // The script does nothing, because the request must fail before any connection is made.
        using var server = new ScriptedChatServer(_ => Task.CompletedTask);
        var error = await Assert.ThrowsAsync<TextChatSocketException>(() => SendAsync(Client(server.Endpoint), imei: "  "));
        Assert.Equal(TextChatSocketErrorKind.MissingDeviceImei, error.Kind);
        // Imeis grows once for each accepted request, so an empty queue shows the client never
        // connected.
        Assert.Empty(server.Imeis);
    }

    [Fact]
    public async Task ARefusedConnectionIsConnectionFailed()
    {
        // FreePort returns a port that was just released, so nothing is listening and the connect
        // is refused.
        var error = await Assert.ThrowsAsync<TextChatSocketException>(
            () => SendAsync(Client($"ws://127.0.0.1:{ScriptedChatServer.FreePort()}/ws")));
        Assert.Equal(TextChatSocketErrorKind.ConnectionFailed, error.Kind);
    }

    [Theory]
    [InlineData("error", TextChatSocketErrorKind.ServerRejected)]
    [InlineData("close", TextChatSocketErrorKind.ResponseInterrupted)]
    [InlineData("unreadable", TextChatSocketErrorKind.InvalidResponse)]
    [InlineData("silence", TextChatSocketErrorKind.ResponseTimedOut)]
    public async Task AReplyThatGoesWrongEndsTheRequestWithItsKind(string fault, TextChatSocketErrorKind expected)
    {
        // Each run waits for the request, sends a start and a heartbeat, and then applies the
        // fault. "silence" matches no case, so the server sends nothing more and only waits.
        using var server = new ScriptedChatServer(async socket =>
        {
            await ScriptedChatServer.ReceiveTextAsync(socket);
            await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"start"}""");
            // A heartbeat is no reply and no fault.
            await ScriptedChatServer.SendTextAsync(socket, TextChatProtocol.HeartbeatResponse);
            switch (fault)
            {
                case "error":
                    await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"error"}""");
                    break;
                case "close":
                    // Returning here skips the final receive, so the client sees the server close
                    // mid-reply.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                case "unreadable":
                    await ScriptedChatServer.SendTextAsync(socket, "<html>Bad gateway</html>");
                    break;
            }

            // The socket stays open while the server waits, so the error comes from the client's
            // own handling.
            await ScriptedChatServer.ReceiveTextAsync(socket);
        });
        var events = new List<TextChatSocketEvent>();

        var error = await Assert.ThrowsAsync<TextChatSocketException>(
            // Only silence waits out the deadline; the others get room for a slow first connection.
            () => Client(server.Endpoint, responseSeconds: fault == "silence" ? 0.5 : 10).SendTextAsync("hi", Imei, socketEvent =>
            {
                events.Add(socketEvent);
                return Task.CompletedTask;
            }));

        Assert.Equal(expected, error.Kind);
        // The start produced the only event. Neither the heartbeat nor the faulty message added
        // one.
        Assert.IsType<TextChatSocketEvent.Started>(Assert.Single(events));
    }

    [Fact]
    public async Task OneConnectionServesADeviceAndALateStopOfTheLastReplyIsDropped()
    {
        // One script serves every request on a connection and ends when ReceiveTextAsync returns
        // null after the client leaves.
        using var server = new ScriptedChatServer(async socket =>
        {
            for (var request = 1; ; request++)
            {
                var text = await ScriptedChatServer.ReceiveTextAsync(socket);
                if (text is null)
                    return;
                // The second reply is preceded by a stop that the first reply's server sent late.
                if (request == 2)
                    await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"stop","chatId":"old"}""");
                await ScriptedChatServer.SendTextAsync(socket, $$"""{"type":"tts","state":"start","chatId":"c{{request}}"}""");
                await ScriptedChatServer.SendTextAsync(socket, $$"""{"type":"tts","state":"sentence_start","text":"Reply {{request}}."}""");
                // In the default PCM mode, a binary frame is reply audio.
                await socket.SendAsync(new byte[] { 1, 2, 3, 4 }, WebSocketMessageType.Binary, true, CancellationToken.None);
                await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"stop"}""");
            }
        });
        var client = Client(server.Endpoint);

        // The first two sends use the same IMEI and the third uses another.
        await SendAsync(client);
        var second = await SendAsync(client);
        await SendAsync(client, imei: "860000000000002");

        // The late "old" stop does not end the second request early. That request shows its own
        // ChatItemId, Started, TextFragment, Finished and Drained in order.
        Assert.Equal(
            new TextChatSocketEvent[]
            {
                new TextChatSocketEvent.ChatItemId("c2"),
                new TextChatSocketEvent.Started(),
                new TextChatSocketEvent.TextFragment("Reply 2."),
                new TextChatSocketEvent.Finished(),
                new TextChatSocketEvent.Drained(),
            },
            second.Where(socketEvent => socketEvent is not TextChatSocketEvent.Audio));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, second.OfType<TextChatSocketEvent.Audio>().Single().Pcm);
        // Three sends produced two connections: the first two shared one, and the change of IMEI
        // opened a second.
        Assert.Equal(new[] { Imei, "860000000000002" }, server.Imeis);
        // Both connections asked for PCM audio.
        Assert.Equal(new[] { TextChatWebSocketClient.PcmAudioFormat, TextChatWebSocketClient.PcmAudioFormat }, server.AudioFormats);
    }

    [Fact]
    public async Task AnAbortAsksTheServerToStopAndTheReplyEndsWithItsStop()
    {
        using var server = new ScriptedChatServer(async socket =>
        {
            await ScriptedChatServer.ReceiveTextAsync(socket);
            await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"sentence_start","text":"A long"}""");
            // The stop is sent only if the next message from the client is the encoded abort text.
            if (await ScriptedChatServer.ReceiveTextAsync(socket) == TextChatProtocol.EncodedAbortText())
                await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"stop"}""");
            await ScriptedChatServer.ReceiveTextAsync(socket);
        });
        var client = Client(server.Endpoint);

        // The abort is requested from inside the event callback, on the first text fragment.
        var events = await SendAsync(client, alsoOnEvent: socketEvent =>
            socketEvent is TextChatSocketEvent.TextFragment ? client.AbortActiveRequestAsync() : Task.CompletedTask);

        // The reply still ends with Finished then Drained, the same as a normal completion.
        Assert.IsType<TextChatSocketEvent.Finished>(events[^2]);
        Assert.IsType<TextChatSocketEvent.Drained>(events[^1]);
    }

    [Fact]
    public async Task CancellingTheActiveRequestEndsItsWaitAndClosesTheConnection()
    {
        // Continuations run asynchronously, so TrySetResult on the server's task does not run the
        // test's awaiting code inline.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var server = new ScriptedChatServer(async socket =>
        {
            await ScriptedChatServer.ReceiveTextAsync(socket);
            await ScriptedChatServer.SendTextAsync(socket, """{"type":"tts","state":"start"}""");
            // A null receive means the client closed the connection or dropped it.
            if (await ScriptedChatServer.ReceiveTextAsync(socket) is null)
                closed.TrySetResult();
        });
        var client = Client(server.Endpoint);

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException. The cancel task is
        // started from the callback without being awaited.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendAsync(client, alsoOnEvent: socketEvent =>
        {
            _ = client.CancelActiveRequestAsync();
            return Task.CompletedTask;
        }));

        // Waiting up to 5 s for the server to see the connection end shows that cancelling also
        // closes the socket.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task OpusModeAsksForOpusAndHandsBinaryFramesOverAsPackets()
    {
        using var server = new ScriptedChatServer(async socket =>
        {
            await ScriptedChatServer.ReceiveTextAsync(socket);
            // In Opus mode, a plain binary frame is an Opus packet rather than PCM.
            await socket.SendAsync(new byte[] { 0x78, 9 }, WebSocketMessageType.Binary, true, CancellationToken.None);
            // A JSON object in a binary frame, behind a 0x01 byte, is text, not audio.
            await socket.SendAsync(Encoding.UTF8.GetBytes("\u0001{\"type\":\"tts\",\"state\":\"stop\"}"), WebSocketMessageType.Binary, true, CancellationToken.None);
            await ScriptedChatServer.ReceiveTextAsync(socket);
        });
        var client = new TextChatWebSocketClient(new TextChatWebSocketConfiguration(server.Endpoint, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)), receivesOpus: true);

        var events = await SendAsync(client);

        // The packet bytes arrive unchanged, as the second event.
        Assert.Equal(new byte[] { 0x78, 9 }, Assert.IsType<TextChatSocketEvent.Opus>(events[1]).Packet);
        Assert.IsType<TextChatSocketEvent.Finished>(events[2]);
        // The connection asked for the Opus format.
        Assert.Equal(new[] { TextChatWebSocketClient.OpusAudioFormat }, server.AudioFormats);
    }
}

/// <summary>
/// A WebSocket server on a free loopback port that runs the script for each connection and
/// notes the headers the client connected with.
/// </summary>
public sealed class ScriptedChatServer : IDisposable
{
    /// <summary>
    /// HttpListener handles the WebSocket upgrade, and each accepted context becomes one scripted
    /// socket.
    /// </summary>
    private readonly HttpListener _listener = new();
    private readonly Func<WebSocket, Task> _script;

    public ScriptedChatServer(Func<WebSocket, Task> script)
    {
        _script = script;
        var port = FreePort();
        Endpoint = $"ws://127.0.0.1:{port}/ws";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The accept loop is not awaited, and it ends when Dispose closes the listener.
        _ = AcceptAsync();
    }

    public string Endpoint { get; }

    /// <summary>
    /// The queues are filled from the accept loop's task while tests read them, so they must be
    /// thread-safe. A missing header is stored as "", so every connection still adds one entry.
    /// </summary>
    public ConcurrentQueue<string> Imeis { get; } = new();

    public ConcurrentQueue<string> AudioFormats { get; } = new();

    /// <summary>
    /// Port 0 makes the OS choose a free port. The listener is stopped at once, so the caller gets
    /// a port that nothing is using at that moment.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The next text message, or null once the client has closed or left.
    /// </summary>
    public static async Task<string?> ReceiveTextAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // A close frame gives null, and so does a binary message.
            return result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(buffer, 0, result.Count) : null;
        }
        catch (WebSocketException)
        {
            // WebSocketException covers a client that dropped without a close handshake.
            return null;
        }
    }

    public static Task SendTextAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // Headers are noted from the upgrade request, so there is one entry per connection and
            // none per message.
            Imeis.Enqueue(context.Request.Headers[TextChatWebSocketClient.DeviceImeiHeader] ?? "");
            AudioFormats.Enqueue(context.Request.Headers[TextChatWebSocketClient.AudioFormatHeader] ?? "");
            // Each script runs on its own task, so the loop can accept the next connection at
            // once.
            _ = Task.Run(async () =>
            {
                try
                {
                    // No subprotocol is offered. The socket is disposed when the script returns.
                    using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    await _script(socket);
                }
                catch (Exception)
                {
                    // A script that ends on a dropped socket has done its part.
                }
            });
        }
    }
}
