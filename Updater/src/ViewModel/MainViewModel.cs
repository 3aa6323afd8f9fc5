/*
 * Start shows UpdateView as a modal dialog over the UpdateViewModel taken from the service
 * locator, and logs the answer. On agreement, a 200 ms DispatcherTimer polls UpdateManager and
 * copies its status message and progress into the two properties, whose Set calls raise change
 * notifications for the bindings. The continuation of StartUpdate stops the timer and takes a
 * final reading. On failure it logs and leaves the window open on the last status; on success it
 * logs the timing, starts the product and exits.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using Lanvato.Core.Utils;
using Updater.Manager;
using Updater.Manager.DC;
using Updater.Manager.Log;
using Updater.View;

namespace Updater.ViewModel
{
    /// <summary>
    /// Backs the main window: asks through the update dialog, then runs the update off the UI
    /// thread while the window shows its status and percent.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private string m_statusText = string.Empty;
        public string StatusText
        {
            get { return m_statusText; }
            private set { Set(ref m_statusText, value); }
        }

        private double m_downloadPercent;
        /// <summary>
        /// 0 to 100.
        /// </summary>
        public double DownloadPercent
        {
            get { return m_downloadPercent; }
            private set { Set(ref m_downloadPercent, value); }
        }

        public void Start()
        {
            var manager = UpdateManager.Instance;
            var update = ServiceLocator.Current.GetInstance<UpdateViewModel>();
            // A null result, from a dialog closed without a choice, counts as a refusal, the same
            // as false.
            if (manager.DialogService.ShowDialog<UpdateView>(this, update) != true)
            {
                DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.CancelUpdate, 0, "", "", "", "", manager.UserId);
                Application.Current.Shutdown();
                return;
            }
            DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.AgreeUpdate, 0, "", "", "", "", manager.UserId);

            // Read before updating, so the log names the version being replaced.
            var oldVersion = manager.GetCurrentVersion().ToString();
            var reachTime = TimeHelper.GetUNIXTimeStamp();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += (s, e) => Refresh();
            timer.Start();
            // First reading now, rather than after the first 200 ms tick.
            Refresh();
            // The scheduler is captured here on the UI thread, so the continuation runs there and
            // can stop the DispatcherTimer and shut the application down.
            Task.Run(() => manager.StartUpdate()).ContinueWith(task =>
            {
                timer.Stop();
                Refresh();
                // task.Result rethrows, wrapped in an AggregateException, if StartUpdate threw.
                if (!task.Result)
                {
                    DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.DownloadFailed, 0, manager.GetStatusMessage(), "", "", "", manager.UserId);
                    return;
                }
                DCProtocol.DoDiagnosticLog(DCManager.UPDATE, DCManager.UpdatePhase.UpdateSuccess, 0, "", "", "", "", manager.UserId);
                var updateTime = TimeHelper.GetUNIXTimeStamp();
                // Elapsed time is the difference of the two stamps; reached at 1000 and done at
                // 1090 gives 90.
                LogManager.Instance.LogUpdate(oldVersion, reachTime, (int)manager.Status, updateTime, updateTime - reachTime);
                manager.StartProduct();
                Application.Current.Shutdown();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Refresh()
        {
            StatusText = UpdateManager.Instance.GetStatusMessage();
            // The manager's value is a fraction; 0.42 becomes 42 on the 0 to 100 scale.
            DownloadPercent = UpdateManager.Instance.DownloadPercent * 100;
        }
    }
}
