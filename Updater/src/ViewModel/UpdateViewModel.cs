/*
 * View model for the modal update dialog. On construction it reads the installed and newest
 * versions from UpdateManager, along with the newest version's notice and the configured link
 * text. It exposes two commands: one opens the configured update URL, and the other closes the
 * dialog by setting DialogResult to true.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MvvmDialogs;
using System;
using System.Windows.Input;
using Lanvato.Core.Utils;
using Updater.Manager;

namespace Updater.ViewModel
{
    public class UpdateViewModel : ViewModelBase, IModalDialogViewModel
    {
        #region Constructor

        public UpdateViewModel()
        {
            // Designer preview data. The loop doubles the text ten times, giving 1024 copies, so
            // the notice area shows long scrolling content.
            if (IsInDesignMode)
            {
                CurrentVersion = new Version("0.0.0.0");
                NewestVersion = new Version("1.0.0.0");
                UpdateNotice = "测试一下更新内容%&￥……%*（）*）（——（——）——）" + System.Environment.NewLine;
                for (int ii = 0; ii < 10; ii++)
                    UpdateNotice += UpdateNotice;
                return;
            }

            // Read once at construction, so these values stay fixed for this instance; the notice
            // is looked up for the newest version.
            CurrentVersion = UpdateManager.Instance.GetCurrentVersion();
            NewestVersion= UpdateManager.Instance.GetNewestVersion();
            UpdateNotice =  UpdateManager.Instance.GetUpdateNotice(NewestVersion);
            LinkText = UpdateManager.Config.LinkText;
        }

        #endregion

        #region Public Members

        #region 属性

        private bool? dialogResult;
        /// <summary>
        /// MvvmDialogs reads this through IModalDialogViewModel, and Set raises PropertyChanged
        /// only when the value actually changes.
        /// </summary>
        public bool? DialogResult
        {
            get { return dialogResult; }
            private set
            {
                Set("DialogResult", ref dialogResult, value);
            }
        }

        #endregion
        #region 版本信息

        public Version CurrentVersion { get; private set; }

        public Version NewestVersion { get; private set; }

        public String UpdateNotice { get; private set; }

        public String LinkText
        {
            get; private set;
        }

        #endregion

        #endregion

        #region user event

        public ICommand ShowUpdateCommand
        {
            get
            {
                // Each get builds a new command instance, and neither command has a CanExecute
                // condition, so both are always enabled.
                return new RelayCommand(() => {
                    Url.Open(UpdateManager.Config.UpdateUrl);
                });
            }
        }

        public ICommand SubmitCommand
        {
            get
            {
                return new RelayCommand(() => {
                    DialogResult = true;
                });
            }
        }

        #endregion
    }
}
