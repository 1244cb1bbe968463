// Stand-in server, not part of the product: see StandInServer.cs.
using Selbevex.StandIn;

var port = 43200;
// The folder of audio files the sample services search, and the folder that serves as the drive.
var (audioFolder, driveFolder) = ("audio", "drive");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--audio") audioFolder = args[i + 1];
    if (args[i] == "--drive") driveFolder = args[i + 1];
}

using var server = new StandInServer(port);
// Each stood-in service adds its routes here.
var audio = new AudioFolder(audioFolder);
server.Add(FreesoundRoutes.ServiceId, new FreesoundRoutes(audio).AnswerAsync);
server.Add(OpenverseRoutes.ServiceId, new OpenverseRoutes(audio).AnswerAsync);
server.Add(InternetArchiveRoutes.ServiceId, new InternetArchiveRoutes(audio).AnswerAsync);
server.Add(GoogleDriveRoutes.ServiceId, new GoogleDriveRoutes(driveFolder).AnswerAsync);
var central = new CentralRoutes();
server.Add("selbevex-central", central.AnswerAsync);
server.Add("selbevex-discord", central.AnswerAsync);
server.Start();
Console.WriteLine($"Stand-in listening: set proxyBase to {server.ProxyBase}");
await Task.Delay(Timeout.Infinite);
