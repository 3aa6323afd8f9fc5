using GalaSoft.MvvmLight;

namespace Updater.ViewModel
{
    /// <summary>
    /// Registered with the locator; the start needs nothing of it.
    /// </summary>
    public class HiddenViewModel : ViewModelBase
    {
    }
}
