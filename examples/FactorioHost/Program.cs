// The example host: it does AMP's part for the Factorio module. Run it in a working folder of its own;
// settings come from FactorioConfig.json there when it is present. Commands, one a line:
// start, stop, restart, kill, update, users, saves, status; any other line goes to the server as console input.
// FACTORIO_VERSIONS_URI and FACTORIO_SERVER_URI point an update at another server than factorio.com.
using System;
using System.Linq;
using FactorioModule;
using ModuleShared;

var log = new TextWriterLogger(Console.Out);
Utilities.SetDefaultLogger(log);
UpdateManager.VersionsURI = Environment.GetEnvironmentVariable("FACTORIO_VERSIONS_URI") ?? UpdateManager.VersionsURI;
UpdateManager.ServerLinuxURI = Environment.GetEnvironmentVariable("FACTORIO_SERVER_URI") ?? UpdateManager.ServerLinuxURI;

var module = new ModuleMain(log, new JsonConfigSerializer(), new MiniPlatformInfo(), new RunningTasksManager(log), new FeatureManager());
module.Init(out var application, out _);
module.PostInit();
var app = (FactorioApp)application;

app.ConsoleEntryAdded += (s, e) => Console.WriteLine($"> [{e.Data.Type}] {e.Data.Source}: {e.Data.Contents}");
app.UserJoins += (s, e) => log.Info($"{e.Data.Name} joined from {e.Data.RemoteEndpoint}");
app.UserLeaves += (s, e) => log.Info($"{e.Data.Name} left");
app.UnexpectedStop += (s, e) => log.Warning("The server stopped unexpectedly");

string line;
while ((line = Console.ReadLine()) != null)
{
    switch (line.Trim())
    {
        case "start":
            var result = app.Start();
            log.Info(result.Status ? "Starting" : $"Start failed: {result.Reason}");
            break;
        case "stop":
            app.Stop();
            break;
        case "restart":
            app.Restart();
            break;
        case "kill":
            app.Kill();
            break;
        case "update":
            app.Update();
            break;
        case "users":
            log.Info($"{app.Users.Count}/{app.MaxUsers} users: {string.Join(", ", app.Users.Select(u => $"{u.Name} ({u.RemoteEndpoint})"))}");
            break;
        case "saves":
            log.Info("Saves: " + string.Join(", ", FactorioConfig.SaveSelectionSource(module.config, app)));
            break;
        case "status":
            log.Info($"State: {app.State}");
            break;
        default:
            app.SendConsole(line);
            break;
    }
}
if (app.State != ApplicationState.Stopped)
{
    app.Stop();
}
