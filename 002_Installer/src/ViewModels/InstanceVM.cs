using System.ComponentModel;

namespace Installer.ViewModels
{
    /// <summary>One AMP instance as the list keeps it; the grid shows the display fields alone.</summary>
    public class InstanceVM
    {
        [DisplayName("Instance Name")]
        public string InstanceName { get; set; } = "";
        [DisplayName("Friendly Name")]
        public string FriendlyName { get; set; } = "";
        public string Module { get; set; } = "";
        public string IP { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 8080;
        public bool Daemon { get; set; }
        public bool Running { get; set; }
        [DisplayName("AMP Version")]
        public string AMPVersion { get; set; } = "";
        public string? AdminPasswordHash { get; set; }
    }
}
