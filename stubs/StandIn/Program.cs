// Stand-in server, not part of the product: see StandInServer.cs.
using Selbevex.StandIn;

var port = 43200;
for (var i = 0; i + 1 < args.Length; i += 2)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);

using var server = new StandInServer(port);
// Each stood-in service adds its routes here.
var central = new CentralRoutes();
server.Add("selbevex-central", central.AnswerAsync);
server.Add("selbevex-discord", central.AnswerAsync);
server.Start();
Console.WriteLine($"Stand-in listening: set proxyBase to {server.ProxyBase}");
await Task.Delay(Timeout.Infinite);
