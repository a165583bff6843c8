// A stand-in for the app's backend, which can't be had: the HTTP app API (sign-in, devices, chat
// history, generated images, music, meditation themes, membership) and the chat WebSocket, both on
// 127.0.0.1 at the port given on the command line:
//
//     dotnet run --project stubs/ServiceStandIn -- --port 5080
//
// Point AppApiClient at http://127.0.0.1:5080 and the chat client at
// ws://127.0.0.1:5080/pioneer/wechat-applet/ws. Everything is kept in memory. One-time codes and
// minted redemption codes are printed here instead of being emailed. Billing is a stand-in too:
// an order stays unpaid until POST /stand-in/orders/{orderId}/paid marks it paid.
using ZenDesktop.ServiceStandIn;

var port = 5080;
var portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && (portIndex + 1 >= args.Length || !int.TryParse(args[portIndex + 1], out port)))
{
    Console.Error.WriteLine("usage: ServiceStandIn --port <port>");
    return 2;
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = new StandInState();

AppApiEndpoints.Map(app, state);

// The chat socket shares the port.
app.UseWebSockets();
ChatSocketEndpoint.Map(app, state);

Console.WriteLine($"stand-in listening on http://127.0.0.1:{port}");
app.Run();
return 0;
