/*
 * Empty view model that ViewModelLocator.Main resolves through the service locator.
 */
using CommonServiceLocator;
using Installer.ViewModels;

namespace Installer.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {

        }
    }
}
