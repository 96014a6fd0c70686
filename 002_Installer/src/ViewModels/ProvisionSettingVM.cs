using ModuleShared;

namespace Installer.ViewModels
{
    public class ProvisionSettingVM : ViewModelBase
    {
        public ProvisionSettingInfo Setting { get; }

        public ProvisionSettingVM(ProvisionSettingInfo FromInfo)
        {
            Setting = FromInfo;
        }
    }
}
