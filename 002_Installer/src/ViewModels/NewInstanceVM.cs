using Newtonsoft.Json;

namespace Installer.ViewModels
{
    /// <summary>The instance being created, with the admin password and its confirmation, which are never saved.</summary>
    public class NewInstanceVM : InstanceVM
    {
        [JsonIgnore]
        public string AdminPassword { get; set; } = "";
        [JsonIgnore]
        public string ConfirmAdminPassword { get; set; } = "";
    }
}
