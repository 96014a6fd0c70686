// Stand-in for AMP's steamcmdplugin. SteamCMD is Valve's program and is not rebuilt: this plain stand-in
// knows the app it is given and answers every install with a failed task.
using System;
using ModuleShared;

namespace steamcmdplugin
{
    public class SteamApp
    {
        public int ID { get; set; }
    }

    public class Steamcmdhelper
    {
        public SteamApp CurrentApp { get; set; }
        public string WorkingDirectory { get; set; }

        public event EventHandler<EventArgs<string>> SteamCMDConsoleOutput;

        public SteamApp GetAppInfo(int id) => new SteamApp { ID = id };

        public RunningTask UpdateAndInstallApplication(string name, string betaVersion)
        {
            SteamCMDConsoleOutput?.InvokeSafe(this, new EventArgs<string>($"SteamCMD is not available to install {name}."));
            return RunningTask.Failure;
        }
    }
}
