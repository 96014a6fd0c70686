// Stand-in for the services that AMP, the host, hands a module: platform details, settings from a JSON file,
// running tasks and plug-ins (none are loaded here). Used by the example host, the tests and the Installer.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace ModuleShared
{
    public class MiniPlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? SupportedOS.Windows : SupportedOS.Linux;
        public Architecture SystemType => RuntimeInformation.OSArchitecture;
        public string Virtualization => File.Exists("/.dockerenv") || Environment.GetEnvironmentVariable("container") != null ? "Container" : "None";
        public string PlatformName => RuntimeInformation.OSDescription;
    }

    /// <summary>Loads settings from NAME.json (the type's name when none is given) in the working folder; defaults when there is none.</summary>
    public class JsonConfigSerializer : IConfigSerializer
    {
        public T Load<T>(string name, bool createIfMissing, object context) where T : new()
        {
            var file = (string.IsNullOrEmpty(name) ? typeof(T).Name : name) + ".json";
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : new T();
        }
    }

    /// <summary>Creates tasks and logs how each one ends.</summary>
    public class RunningTasksManager : IRunningTasksManager
    {
        private readonly ILogger log;

        public RunningTasksManager(ILogger log)
        {
            this.log = log;
        }

        public RunningTask CreateTask(string name)
        {
            var task = new RunningTask(name);
            task.Completion.ContinueWith(t => log.Info($"Task '{name}' ended {t.Result}. {task.EndReason}"));
            return task;
        }
    }

    public class FeatureManager : IFeatureManager
    {
        public void PostLoadPlugin(object application, string pluginName, bool required) { }

        public T RequestFeature<T>() where T : class => null;
    }
}
