using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FactorioModule.Tests
{
    public class FactorioAppTests
    {
        [Fact]
        public void StartCreatesTheSaveThenServesItAndConnectsRcon()
        {
            using var host = new TestHost();
            var startup = host.Module.config.Startup;
            startup.CustomFlags["--mod-directory"] = "mods";
            host.Module.config.Server.description = null;

            host.StartAndConnect();

            Assert.Equal(ApplicationState.Ready, host.App.State);
            Assert.Contains("--start-server ", host.App.ApplicationProcess.StartInfo.Arguments);
            Assert.Contains("--mod-directory mods", host.App.ApplicationProcess.StartInfo.Arguments);
            var instance = Path.Combine(host.Root, "factorio");
            Assert.True(File.Exists(Path.Combine(instance, "config", "config.ini")));
            Assert.True(File.Exists(Path.Combine(instance, "config-path.cfg")));
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(instance, "data", "server-settings.json")));
            Assert.False(settings.ContainsKey("description"));
            Assert.False(settings.ContainsKey("VisiblePublicly"));
            Assert.False(settings.ContainsKey("VisibleLAN"));
            Assert.False((bool)settings["visibility"]["public"]);

            // The save list looks where Start put the save, and lists zips alone.
            File.WriteAllText(Path.Combine(instance, "saves", "notes.txt"), "");
            File.Copy(Path.Combine(instance, "saves", "default.zip"), Path.Combine(instance, "saves", "second.zip"));
            Assert.Equal(new[] { "default.zip", "second.zip" }, FactorioConfig.SaveSelectionSource(host.Module.config, host.App).OrderBy(n => n));
        }

        [Fact]
        public void ConsoleInputGoesToStdinUntilRconConnectsThenByRcon()
        {
            using var host = new TestHost();
            Directory.CreateDirectory(Path.Combine(host.Root, "factorio", "saves"));
            File.WriteAllText(Path.Combine(host.Root, "factorio", "saves", "default.zip"), "");
            Assert.True(host.App.Start().Status);
            host.App.SendConsole("early");
            TestHost.WaitFor(() => host.Count("RCON connected OK") == 1, "RCON");

            host.App.ApplicationProcess.StandardInput.Close();
            host.App.SendConsole("late");

            foreach (var text in new[] { "early", "late" })
            {
                TestHost.WaitFor(() => host.Entries.ToArray().Any(e => e.Contents.EndsWith($" [CHAT] <server>: {text}")), text);
            }
        }

        [Fact]
        public void PlayersJoinChatAndLeave()
        {
            using var host = new TestHost();
            var joined = new List<SimpleUser>();
            var left = new List<SimpleUser>();
            host.App.UserJoins += (s, e) => joined.Add(e.Data);
            host.App.UserLeaves += (s, e) => left.Add(e.Data);
            host.StartAndConnect();
            using var player = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            void Send(string text) => player.Send(Encoding.UTF8.GetBytes(text), new IPEndPoint(IPAddress.Loopback, host.Module.config.Startup.Port));

            Send("join Alice");
            TestHost.WaitFor(() => host.App.Users.Count == 1, "join");
            Assert.Equal(player.Client.LocalEndPoint, host.App.Users[0].RemoteEndpoint);
            Assert.Equal("Alice", Assert.Single(joined).Name);

            Send("chat Alice hello there");
            TestHost.WaitFor(() => host.HasEntry("Chat", "hello there"), "chat");
            Assert.Contains("[Chat] Alice: hello there", host.Log);

            Send("leave Alice");
            TestHost.WaitFor(() => host.App.Users.Count == 0, "leave");
            Assert.Equal("Alice", Assert.Single(left).Name);
        }

        [Fact]
        public void StopQuitsTheServerAndEndsStopped()
        {
            using var host = new TestHost();
            host.StartAndConnect();
            var process = host.App.ApplicationProcess;

            host.App.Stop();

            TestHost.WaitFor(() => host.App.State == ApplicationState.Stopped, "Stopped");
            Assert.True(process.WaitForExit(5000));
            Assert.Null(host.App.ApplicationProcess);
            Assert.Equal(0, host.UnexpectedStops);
            host.App.SendConsole("ignored while stopped");
        }

        [Fact]
        public void RestartStartsTheServerAgain()
        {
            using var host = new TestHost();
            host.StartAndConnect();
            var first = host.App.ApplicationProcess;

            host.App.Restart();

            TestHost.WaitFor(() => host.Count("RCON connected OK") == 2, "the second start");
            Assert.True(first.HasExited);
            Assert.Equal(ApplicationState.Ready, host.App.State);
            Assert.Equal(0, host.UnexpectedStops);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KillRaisesUnexpectedStopAndRestartsOnlyWhenSet(bool restartOnFailure)
        {
            using var host = new TestHost();
            host.Module.config.Startup.RestartOnFailure = restartOnFailure;
            host.StartAndConnect();

            host.App.Kill();

            TestHost.WaitFor(() => host.UnexpectedStops == 1, "UnexpectedStop");
            if (restartOnFailure)
            {
                TestHost.WaitFor(() => host.Count("RCON connected OK") == 2, "the restart");
                Assert.Equal(ApplicationState.Ready, host.App.State);
            }
            else
            {
                TestHost.WaitFor(() => host.App.State == ApplicationState.Stopped, "Stopped");
                Assert.Null(host.App.ApplicationProcess);
            }
        }
    }
}
