using CommonServiceLocator;

namespace Installer.ViewModel
{

    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {

        public ViewModelLocator()
        {

        }

        /// <summary>
        /// Resolves through ServiceLocator.Current on every access, so a locator provider must be
        /// set before any binding reads it.
        /// </summary>
        public static MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();

        public static void Cleanup()
        {
        }
    }
}
