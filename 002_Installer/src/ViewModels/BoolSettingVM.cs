/*
 * Passes its setting info to ProvisionSettingVM and adds no behavior.
 */
using ModuleShared;

namespace Installer.ViewModels
{
    public class BoolSettingVM : ProvisionSettingVM
    {
        public BoolSettingVM(ProvisionSettingInfo FromInfo) : base(FromInfo) { }
    }
}
