using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace Updater.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        public ViewModelLocator()
        {
            // The provider must be set before any property getter runs, since each getter resolves
            // through ServiceLocator.Current.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
            RegisterViewModel();
        }

        /// <summary>
        /// Gets the Main property.
        /// </summary>
        /// <value>
        /// The Main.
        /// </value>
        public MainViewModel Main
        {
            get
            {
                // SimpleIoc returns one cached instance per type, so every binding shares the same
                // view model and its constructor runs once.
                return ServiceLocator.Current.GetInstance<MainViewModel>();
            }
        }

        /// <summary>
        /// Gets the Update property.
        /// </summary>
        /// <value>
        /// The Update.
        /// </value>
        public UpdateViewModel Update
        {
            get
            {
                return ServiceLocator.Current.GetInstance<UpdateViewModel>();
            }
        }

        /// <summary>
        /// Gets the Hidden property.
        /// </summary>
        /// <value>
        /// The Hidden.
        /// </value>
        public HiddenViewModel Hidden
        {
            get
            {
                return ServiceLocator.Current.GetInstance<HiddenViewModel>();
            }
        }

        public static void RegisterViewModel()
        {
            SimpleIoc.Default.Register<MainViewModel>();            
            SimpleIoc.Default.Register<HiddenViewModel>();
            SimpleIoc.Default.Register<UpdateViewModel>();
        
        }

        /// <summary>
        /// Must unregister the same three types that RegisterViewModel adds; a type added there but
        /// not here stays in SimpleIoc.Default.
        /// </summary>
        public static void Cleanup()
        {
            SimpleIoc.Default.Unregister<MainViewModel>();
            SimpleIoc.Default.Unregister<HiddenViewModel>();
            SimpleIoc.Default.Unregister<UpdateViewModel>();
        }
    }
}
