using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ModuleShared;
using Xunit;

namespace FactorioModule.Tests
{
    public class UpdateTests
    {
        /// <summary>Serves the version list and an archive of the stand-in server from 127.0.0.1, as factorio.com would.</summary>
        private sealed class DownloadServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly byte[] archive;
            public readonly List<string> Paths = new List<string>();

            public DownloadServer(string root)
            {
                var package = Path.Combine(root, "package");
                TestHost.InstallServer(Path.Combine(package, "factorio"));
                Assert.Equal(0, Utilities.RunUtilityAsync("tar", "-cJf server.tar.xz factorio", package).Result);
                archive = File.ReadAllBytes(Path.Combine(package, "server.tar.xz"));

                var address = $"http://127.0.0.1:{TestHost.FreePort()}/";
                listener.Prefixes.Add(address);
                listener.Start();
                UpdateManager.VersionsURI = address + "get-available-versions";
                UpdateManager.ServerLinuxURI = address + "get-download/{0}/headless/linux64";
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var path = context.Request.Url.AbsolutePath;
                    Paths.Add(path);
                    var body = path switch
                    {
                        "/get-available-versions" => System.Text.Encoding.UTF8.GetBytes(@"{""core-linux_headless64"": [{""from"": ""1.1.0"", ""to"": ""1.1.1""}, {""stable"": ""1.1.1""}]}"),
                        "/get-download/1.1.1/headless/linux64" => archive,
                        _ => null,
                    };
                    context.Response.StatusCode = body == null ? 404 : 200;
                    await context.Response.OutputStream.WriteAsync(body ?? Array.Empty<byte>());
                    context.Response.Close();
                }
            }

            public void Dispose() => listener.Close();
        }

        [Fact]
        public void StartWithoutTheServerInstallsTheStableVersionThenStarts()
        {
            using var host = new TestHost(installServer: false);
            using var server = new DownloadServer(host.Root);
            // The archive is extracted into the working folder, which holds the server folder, as under AMP.
            Environment.CurrentDirectory = host.Root;

            var result = host.App.Start();

            Assert.False(result.Status);
            Assert.Contains(Path.Combine(host.Root, "factorio", "bin", "x64", "factorio"), result.Reason);
            TestHost.WaitFor(() => host.Log.Contains("Task 'Updating Factorio Server' ended Completed"), "the update");
            Assert.Contains("/get-download/1.1.1/headless/linux64", server.Paths);
            host.StartAndConnect();
        }

        [Fact]
        public async Task ABetaVersionThatIsNotServedEndsTheTaskFailed()
        {
            using var host = new TestHost(installServer: false);
            using var server = new DownloadServer(host.Root);
            host.Module.config.Startup.BetaVersion = "2.0.0";

            var task = host.App.Update();

            Assert.Equal(TaskState.Failed, await task.Completion.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.Equal("The download failed. Check that the beta version is valid.", task.EndReason);
            Assert.Contains("/get-download/2.0.0/headless/linux64", server.Paths);
        }
    }
}
