/*
 * Checks how AppApiClient and AuthenticationManager turn failed requests into AppApiException
 * kinds, HTTP statuses and message keys, and how a checkout that offers no card payment becomes a
 * MembershipPaymentException. The shared fixture supplies real signed-in accounts, and FakeServer
 * covers replies that fixture does not give. FakeServer is a bare TCP listener on a loopback port.
 * For each connection it parses only the request line and Content-Length, drains the body, then
 * writes one canned reply and closes. The expired-token test checks that signing out affects only
 * the manager that saw the 401.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenDesktop.Core.Authentication;
using ZenDesktop.Core.Localization;
using ZenDesktop.Core.Membership;
using ZenDesktop.Core.Networking;
using AuthenticationManager = ZenDesktop.Core.Authentication.AuthenticationManager;

namespace ZenDesktop.Core.Tests;

[Collection("stand-in")]
public sealed class AppApiClientErrorTests(StandIn standIn)
{
    [Fact]
    public async Task NoServerIsNetworkUnavailable()
    {
        // Binding port 0 lets the OS pick a free port. Stopping the listener at once leaves a URL
        // with nothing listening, so the connection is refused rather than answered.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}";
        closed.Stop();
        // The token provider returns null. The assertion below still expects NetworkUnavailable
        // rather than MissingToken, which shows the OTP request goes out without a token.
        var manager = new AuthenticationManager(new EncryptedSessionStore(standIn.NewFolder()), new AppApiClient(() => null, url));

        var failure = await Assert.ThrowsAsync<AppApiException>(() => manager.SendOtpAsync("a@example.com"));
        Assert.Equal((AppApiErrorKind.NetworkUnavailable, L10nKey.AuthNetworkError), (failure.Kind, failure.MessageKey));

        // Without a token nothing is sent: the fault is the missing token, not the network.
        var missing = await Assert.ThrowsAsync<AppApiException>(() => new AppApiClient(() => " ", url).FetchVirtualCharacterInfosAsync());
        // A token that is only a space counts as missing, so blank tokens are rejected as well as
        // null ones, and the unreachable URL is never tried.
        Assert.Equal(AppApiErrorKind.MissingToken, missing.Kind);
    }

    [Fact]
    public async Task ATokenTheServerDoesNotKnowSignsOutAndClearsTheSavedSession()
    {
        // The fixture signs in a fresh account whose session is saved in its own folder. A second
        // store over that folder sees the same saved session.
        var account = await standIn.SignInAsync();
        var sessions = new EncryptedSessionStore(account.SessionFolder);
        // The `with` copy keeps every other session field and swaps only the token for one the
        // server does not recognise.
        sessions.Save(sessions.Load()! with { Token = "forgotten" });
        AuthenticationManager? manager = null;
        // The provider closes over `manager` itself, which is declared as null first so the lambda
        // can refer to it. Each request then reads whatever token the manager currently holds.
        manager = new AuthenticationManager(sessions, new AppApiClient(() => manager?.CurrentToken, standIn.ApiBaseUrl));
        // The manager loads the saved session when it is built, so it starts out authenticated
        // even though its token is stale.
        Assert.True(manager.IsAuthenticated);
        var signedOut = 0;
        manager.SignedOut += (_, _) => signedOut++;

        var failure = await Assert.ThrowsAsync<AppApiException>(() => manager.FetchUserAiSubscriptionBalanceAsync(account.Imei));

        // A 401 reply is kept as HttpStatus and becomes AuthenticationRequired with the
        // session-expired message key.
        Assert.Equal((AppApiErrorKind.AuthenticationRequired, 401, L10nKey.AuthSessionExpired), (failure.Kind, failure.HttpStatus, failure.MessageKey));
        // SignedOut fires exactly once, and the manager drops its authenticated state.
        Assert.Equal((false, 1), (manager.IsAuthenticated, signedOut));
        // The saved session file is cleared too, so a restart would not bring back the stale
        // token.
        Assert.Null(sessions.Load());
        // The account's own manager is a separate instance holding the valid token, and it stays
        // signed in.
        Assert.True(account.Manager.IsAuthenticated);
    }

    /// <summary>
    /// At status 200, a missing or null data field maps to MissingData. A body that is not JSON,
    /// has no code, or holds data the client cannot read maps to InvalidResponse. A nonzero code
    /// maps to ServerCode, and a non-200 status maps to HttpStatus.
    /// </summary>
    [Theory]
    [InlineData(200, """{"code":0,"msg":"ok"}""", AppApiErrorKind.MissingData)]
    [InlineData(200, """{"code":0,"msg":"ok","data":null}""", AppApiErrorKind.MissingData)]
    [InlineData(200, "<html>busy</html>", AppApiErrorKind.InvalidResponse)]
    [InlineData(200, """{"msg":"no code"}""", AppApiErrorKind.InvalidResponse)]
    [InlineData(200, """{"code":0,"data":{"history":[7]}}""", AppApiErrorKind.InvalidResponse)]
    [InlineData(200, """{"code":2301,"msg":"busy","data":{"type":"iot","name":"other","method":"free_quota_expired"}}""", AppApiErrorKind.ServerCode)]
    [InlineData(503, "", AppApiErrorKind.HttpStatus)]
    public async Task RepliesTheStandInNeverGivesMapToTheirKinds(int status, string body, AppApiErrorKind kind)
    {
        // Every request gets the same status and body whatever its path.
        using var server = new FakeServer(_ => (status, body));
        var client = new AppApiClient(() => "token", server.BaseUrl);

        var failure = await Assert.ThrowsAsync<AppApiException>(() => client.FetchChatHistoryAsync("860000000000001", DateTimeOffset.Now, 1, 10));

        Assert.Equal(kind, failure.Kind);
        // HttpStatus is set only when the status itself was the fault. For 200 replies the error
        // comes from the body and HttpStatus stays null, while the 503 row expects 503.
        Assert.Equal(status == 200 ? null : status, failure.HttpStatus);
    }

    [Fact]
    public async Task AnOrderWithoutCardPaymentIsCreditCardUnavailable()
    {
        // The goods SKU route gets a single SKU. Any other path, here the order request, gets an
        // order whose payMethods list holds only "wallet".
        using var server = new FakeServer(path => (200, path.StartsWith(AppApiRoutes.GoodsSkus)
            ? """{"code":0,"data":[{"id":5,"goodsId":9}]}"""
            : """{"code":0,"data":{"orderId":7,"orderToken":"t","payMethods":["wallet"],"checkoutType":"url","checkoutUrl":"https://pay.example/7"}}"""));
        var package = new ShopAiSubscriptionPackageConfigVo(null, null, null, new ShopAiSubscriptionPeriodOption(2, 1, 9, 3, 100, "1.00", "CNY", null));

        var failure = await Assert.ThrowsAsync<MembershipPaymentException>(
            () => new AppApiClient(() => "token", server.BaseUrl).PrepareAnnualMembershipCheckoutAsync("860000000000001", package));

        // With no card method among the order's payment methods, the checkout fails with
        // CreditCardUnavailable and its card-unavailable message key.
        Assert.Equal((MembershipPaymentErrorKind.CreditCardUnavailable, L10nKey.MembershipCardPaymentUnavailable), (failure.Kind, failure.MessageKey));
    }

    /// <summary>
    /// Answers every request on a loopback port with what the reply function makes of its path.
    /// </summary>
    private sealed class FakeServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose the port, and BaseUrl reads it back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public FakeServer(Func<string, (int Status, string Body)> reply)
        {
            _listener.Start();
            // The accept loop runs in a discarded task and serves one connection at a time.
            // Stopping the listener in Dispose makes the pending accept throw, and that ends the
            // loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var connection = await _listener.AcceptTcpClientAsync();
                    var stream = connection.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // A request line has the form "METHOD PATH VERSION", so element 1 is the path,
                    // including any query string.
                    var path = (await reader.ReadLineAsync())!.Split(' ')[1];
                    var length = 0;
                    // Header lines are read up to the empty line that ends the header block.
                    while (await reader.ReadLineAsync() is { Length: > 0 } header)
                    {
                        // Only Content-Length is kept. int.Parse accepts the space after the
                        // colon.
                        if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(header["Content-Length:".Length..]);
                    }

                    // Draining the body lets the client finish sending before the reply arrives.
                    // The ASCII reader yields one char per byte, so reading Content-Length chars
                    // consumes the whole body.
                    if (length > 0)
                        await reader.ReadBlockAsync(new char[length]);
                    // The reply is chosen by path only, and the request body is ignored.
                    var (status, body) = reply(path);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    // Content-Length is the UTF-8 byte count of the body, not its char count.
                    // Connection: close matches the disposal of each connection after its single
                    // reply.
                    var head = $"HTTP/1.1 {status} Reply\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray());
                }
            });
        }

        public string BaseUrl => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";

        /// <summary>
        /// Stopping the listener also ends the accept loop, because its pending accept fails.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
