using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FactorioModule;
using ModuleShared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FactorioModule.Tests
{
    /// <summary>Does AMP's part as the example host does: a module in a folder of its own, on free ports,
    /// with the stand-in server in factorio/bin/x64/ unless told otherwise.</summary>
    public sealed class TestHost : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("factorio-test").FullName;
        public readonly ModuleMain Module;
        public readonly FactorioApp App;
        public readonly List<ConsoleEntry> Entries = new List<ConsoleEntry>();
        public int UnexpectedStops;
        private readonly StringWriter output = new StringWriter();
        private readonly string workingDirectory = Environment.CurrentDirectory;

        public TestHost(bool installServer = true)
        {
            if (installServer)
            {
                InstallServer(Path.Combine(Root, "factorio"));
            }

            var log = new StringWriterLogger(output);
            Module = new ModuleMain(log, new JsonConfigSerializer(), new MiniPlatformInfo(), new RunningTasksManager(log), new FeatureManager());
            Module.config.Startup.ServerPath = Path.Combine(Root, "factorio");
            Module.config.Startup.IPBinding = "127.0.0.1";
            Module.config.Startup.Port = FreePort();
            Module.config.Startup.RCONPort = FreePort();
            Module.Init(out var app, out _);
            Module.PostInit();
            App = (FactorioApp)app;
            App.UnexpectedStop += (s, e) => Interlocked.Increment(ref UnexpectedStops);
            App.ConsoleEntryAdded += (s, e) =>
            {
                lock (Entries)
                {
                    Entries.Add(e.Data);
                }
            };
        }

        /// <summary>Copies the stand-in server, built beside the tests, into serverPath/bin/x64.</summary>
        public static void InstallServer(string serverPath)
        {
            var bin = Directory.CreateDirectory(Path.Combine(serverPath, "bin", "x64")).FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "factorio*"))
            {
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            }
        }

        public string Log
        {
            get
            {
                lock (output)
                {
                    return output.ToString();
                }
            }
        }

        public int Count(string text) => Log.Split(text).Length - 1;

        public bool HasEntry(string type, string contents)
        {
            lock (Entries)
            {
                return Entries.Any(e => e.Type == type && e.Contents == contents);
            }
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            for (var waited = 0; !condition(); waited += 50)
            {
                Assert.True(waited < 20000, $"Timed out waiting for {what}");
                Thread.Sleep(50);
            }
        }

        /// <summary>Starts the server and waits for the given count of RCON connections since this host began.</summary>
        public void StartAndConnect(int connections = 1)
        {
            Assert.True(App.Start().Status);
            WaitFor(() => Count("RCON connected OK") == connections, "RCON");
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Module.config.Startup.RestartOnFailure = false;
            var process = App.ApplicationProcess;
            process?.Kill();
            process?.WaitForExit();
            Environment.CurrentDirectory = workingDirectory;
            Directory.Delete(Root, true);
        }
    }
}
