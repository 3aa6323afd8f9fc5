using System.ComponentModel;
using System.Windows;
using MvvmDialogs;

namespace Update.DialogService
{
    public interface ICustomDialogService : IDialogService
    {
        /// <summary>
        /// Shows text with an OK button, labelled okText, and for OKCancel a Cancel button; may be
        /// called from any thread.
        /// </summary>
        MessageBoxResult ShowCustomMessageBox(INotifyPropertyChanged ownerViewModel, string messageBoxText, MessageBoxButton button, string okText = "确定");
    }
}
