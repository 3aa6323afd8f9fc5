// Stand-in for the MvvmDialogs library: only the members the updater calls. A dialog is a
// Window type whose DataContext is the view model; it closes when the view model sets
// DialogResult, and it is owned by the window whose DataContext is the owner view model.
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MvvmDialogs
{
    public interface IModalDialogViewModel : INotifyPropertyChanged
    {
        bool? DialogResult { get; }
    }

    public interface IDialogService
    {
        bool? ShowDialog<T>(INotifyPropertyChanged ownerViewModel, IModalDialogViewModel viewModel) where T : Window, new();
    }

    public class DialogService : IDialogService
    {
        public bool? ShowDialog<T>(INotifyPropertyChanged ownerViewModel, IModalDialogViewModel viewModel) where T : Window, new()
        {
            var dialog = new T { DataContext = viewModel, Owner = FindOwnerWindow(ownerViewModel) };
            PropertyChangedEventHandler closer = (s, e) =>
            {
                if (e.PropertyName == nameof(IModalDialogViewModel.DialogResult) && dialog.IsVisible)
                {
                    dialog.DialogResult = viewModel.DialogResult;
                }
            };
            viewModel.PropertyChanged += closer;
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                viewModel.PropertyChanged -= closer;
            }
        }

        /// <summary>
        /// The window showing the owner view model, or null when none does.
        /// </summary>
        protected Window FindOwnerWindow(INotifyPropertyChanged ownerViewModel)
        {
            return Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.DataContext == ownerViewModel && w.IsVisible);
        }
    }
}
