/*
 * Window shown as the modal update prompt; InitializeComponent loads its XAML.
 */
using System.Windows;

namespace Updater.View
{
    public partial class UpdateView : Window
    {
        public UpdateView()
        {
            InitializeComponent();
        }
    }
}
