using System.Windows;
using GalaSoft.MvvmLight.Ioc;
using Lanvato.Core.Utils;
using Update.DialogService;
using Updater.Helper;
using Updater.Manager;
using Updater.Manager.DC;
using Updater.View;
using Updater.ViewModel;

namespace Updater
{
    /// <summary>
    /// The start: one instance, unpacked libraries, settings and logs, crash handlers; then the
    /// product starts at once when nothing is newer, else the main window asks for the update.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!AppMutexHelper.CheckAppMutex(UpdateManager.AppId))
            {
                Shutdown();
                return;
            }
            EmbedFileHelper.LoadDll();
            UpdateManager.Instance.InitialApp();
            DumpManager.Instance.SetUnhandledException();
            if (UpdateManager.AppConfig.TestDump)
            {
                DumpManager.Instance.StartDump();
            }
            SimpleIoc.Default.Register<ICustomDialogService, CustomDialogService>();
            DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.Start, 0, "", "", "", "", UpdateManager.Instance.UserId);

            if (!UpdateManager.Instance.CheckUpdate())
            {
                UpdateManager.Instance.StartProduct();
                Shutdown();
                return;
            }
            MainWindow = new MainWindow();
            MainWindow.Show();
            ((MainViewModel)MainWindow.DataContext).Start();
        }
    }
}
