/*
 * Singleton holding the diagnostic gateway base URL, together with the type and phase strings that
 * callers pass to DCProtocol.DoDiagnosticLog.
 */
using Lanvato.Core.Utils;
using System;
using System.Runtime.Serialization.Json;
using Updater.Manager.Log;
using Version = System.Version;

namespace Updater.Manager.DC
{
    class DCManager : Singleton<DCManager>
    {
        /// <summary>
        /// Left empty here; DoDiagnosticLog fills in its default on the first call that finds it
        /// empty.
        /// </summary>
        public string DCWebUrl = "";
        public const string UPDATE = "update";
        public const string UPDATE_V2 = "updateV2";
        public class UpdatePhase 
        {
            public const string Start = "Start";
            public const string StartUpdater = "StartUpdater";
            public const string AgreeUpdate = "AgreeUpdate";
            public const string CancelUpdate = "CancelUpdate";
            public const string DownloadFailed = "DownloadFailed";
            public const string UpdateSuccess = "UpdateSuccess";
        }
        public class UpdatePhaseV2
        {
            public const string Success = "Success";
            public const string Failed = "Failed";
        }
    }
}
