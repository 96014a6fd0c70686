// Stand-in for AMP's SDK (ModuleShared): the module surface, the attributes, the interfaces and the plain types
// that the Factorio module and the Installer use. Attributes only mark members here: nothing reads them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ModuleShared
{
    public abstract class AppModule
    {
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
    }

    public class WebMethodsBase { }
    public class SettingStore { }
    public class SettingSectionStore { }
    public class SelectionSources { }
    public class ProvisionSettingInfo { }

    public class WebSetting : Attribute
    {
        public WebSetting(string Name, string Description, bool Hidden = false, string Category = "", string InputType = "", string Placeholder = "", bool ReadOnly = false, string AutoComplete = "", string Suffix = "") { }
    }

    public class ProvisionSetting : Attribute
    {
        public ProvisionSetting(string Name, string Type, object DefaultValue) { }
    }

    public class StringSelectionSource : Attribute
    {
        public StringSelectionSource(Type SourceType, string MethodName, bool AllowCustom, bool Multiple) { }
    }

    public class RelatedSetting : Attribute
    {
        public RelatedSetting(string SettingName) { }
    }

    public class InlineAction : Attribute
    {
        public InlineAction(string Module, string Method, string Caption, string Argument, bool Confirm) { }
    }

    public class StoreEncrypted : Attribute { }
    public class IgnoreSetting : Attribute { }

    public class ScheduleableTask : Attribute
    {
        public ScheduleableTask(string Description) { }
    }

    public class ScheduleableEvent : Attribute
    {
        public ScheduleableEvent(string Description) { }
    }

    /// <summary>Marks a method that AppServerBase.ProcessOutput calls for each output line that the pattern matches, lowest weight first.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandler : Attribute
    {
        public string Pattern { get; }
        public int Weight { get; }

        public MessageHandler(string pattern, int weight = 100)
        {
            Pattern = pattern;
            Weight = weight;
        }
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public interface ILogger
    {
        void Info(string message);
        void Debug(string message);
        void Warning(string message);
        void Error(string message);
        void WriteException(Exception ex);
        void ConsoleOutput(string line);
        void Chat(string user, string message);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool createIfMissing, object context) where T : new();
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
        System.Runtime.InteropServices.Architecture SystemType { get; }
        string Virtualization { get; }
        string PlatformName { get; }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name);
    }

    public interface IFeatureManager
    {
        void PostLoadPlugin(object application, string pluginName, bool required);
        T RequestFeature<T>() where T : class;
    }

    public enum ApplicationState { Stopped, Starting, Ready, Restarting, Stopping, ApplyingUpdate }

    public enum SupportedOS { Windows, Linux }

    public enum TaskState { Running, Completed, Failed }

    public class ActionResult
    {
        public bool Status { get; private set; }
        public string Reason { get; private set; }

        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult Failure => new ActionResult();
        public static ActionResult FailureReason(string reason) => new ActionResult { Reason = reason };
    }

    public class RunningTask
    {
        private readonly TaskCompletionSource<TaskState> completion = new TaskCompletionSource<TaskState>(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Name { get; }
        public string Description { get; set; }
        public string Speed { get; set; }
        public bool IsIndeterminate { get; set; }
        public int ProgressPercent { get; set; }
        public string EndReason { get; private set; }
        public Task<TaskState> Completion => completion.Task;

        public RunningTask(string name)
        {
            Name = name;
        }

        public static RunningTask Success => Ended(TaskState.Completed);
        public static RunningTask Failure => Ended(TaskState.Failed);

        private static RunningTask Ended(TaskState state)
        {
            var task = new RunningTask("");
            task.End(state, "");
            return task;
        }

        public void End(TaskState state, string reason)
        {
            EndReason = reason;
            completion.TrySetResult(state);
        }
    }

    public class SimpleUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string UID { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class EventArgs<T> : EventArgs
    {
        public T Data { get; }

        public EventArgs(T data)
        {
            Data = data;
        }
    }

    public class UserEventArgs : EventArgs<SimpleUser>
    {
        public UserEventArgs(SimpleUser user) : base(user) { }
    }

    public class ServerStoppedEventArgs : EventArgs<string>
    {
        public ServerStoppedEventArgs(string reason) : base(reason) { }
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
