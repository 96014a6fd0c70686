// Stand-in for AMP's SDK (ModuleShared): the helpers that the module and the Installer call.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    public static class Utilities
    {
        public static ILogger DefaultLogger { get; private set; }

        public static void SetDefaultLogger(ILogger logger)
        {
            DefaultLogger = logger;
        }

        /// <summary>Downloads uri to path, reporting progress on task; false when the server answers with an error.</summary>
        public static async Task<bool> DownloadFileWithProgressAsync(string uri, string path, RunningTask task)
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                DefaultLogger?.Warning($"Download of {uri} failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                return false;
            }

            var length = response.Content.Headers.ContentLength;
            task.IsIndeterminate = length == null;
            var clock = Stopwatch.StartNew();
            using var source = await response.Content.ReadAsStreamAsync();
            using var target = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                task.ProgressPercent = length > 0 ? (int)(done * 100 / length) : 0;
                task.Speed = $"{done / 1024 / Math.Max(clock.Elapsed.TotalSeconds, 0.001):F0} KiB/s";
            }
            return true;
        }

        /// <summary>Runs a program and waits for it to end; returns its exit code.</summary>
        public static async Task<int> RunUtilityAsync(string fileName, string arguments, string workingDirectory)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false });
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        /// <summary>Raises the event for each handler in turn; a handler that throws is logged and does not stop the others.</summary>
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> each in handler.GetInvocationList())
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception ex)
                {
                    DefaultLogger?.WriteException(ex);
                }
            }
        }

        /// <summary>Waits for the task, throwing its own exception rather than an AggregateException.</summary>
        public static void UnwrapTask(this Task task)
        {
            task.GetAwaiter().GetResult();
        }

        public static string RegexReplace(this string input, string pattern, string replacement)
        {
            return Regex.Replace(input, pattern, replacement);
        }
    }
}
