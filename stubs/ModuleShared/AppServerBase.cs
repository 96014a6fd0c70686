// Stand-in for AMP's SDK (ModuleShared): the base of an application server, which hands each output line
// to the [MessageHandler] methods of the class and keeps the console entries.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    public class AMPProcess : Process { }

    public abstract class AppServerBase
    {
        private (Regex Pattern, MethodInfo Method)[] handlers;

        public ApplicationState State { get; protected set; }
        public AMPProcess ApplicationProcess { get; protected set; }

        public event EventHandler<EventArgs<ConsoleEntry>> ConsoleEntryAdded;

        /// <summary>Runs the handlers whose pattern matches, lowest weight first, until one returns true.
        /// A handler that returns a task is started and not awaited.</summary>
        public void ProcessOutput(string line)
        {
            handlers ??= GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Method: m, Handler: m.GetCustomAttribute<MessageHandler>()))
                .Where(h => h.Handler != null)
                .OrderBy(h => h.Handler.Weight)
                .Select(h => (new Regex(h.Handler.Pattern), h.Method))
                .ToArray();

            foreach (var (pattern, method) in handlers)
            {
                var match = pattern.Match(line);
                if (match.Success && method.Invoke(this, new object[] { match }) is true)
                {
                    return;
                }
            }
        }

        public void AddConsoleEntry(ConsoleEntry entry)
        {
            ConsoleEntryAdded?.InvokeSafe(this, new EventArgs<ConsoleEntry>(entry));
        }

        public void InjectOutput(string source, string line)
        {
            AddConsoleEntry(new ConsoleEntry { Contents = line, Source = source, SourceId = "-1", Type = "Console", Timestamp = DateTime.UtcNow });
        }
    }
}
