/*
 * Sends one diagnostic record as JSON to the gateway without waiting for the reply, and never
 * throws to the caller.
 */
using Lanvato.Core.Utils;
using System;
using Updater.Manager.Log;

namespace Updater.Manager.DC
{
    public class DCProtocol
    {
        public static void DoDiagnosticLog(string type, string phase, int code = 0, string message ="", string tag1 = "",string tag2 = "",string tag3 = "", uint uid =0 )
        {
            try
            {
                // The base URL gets its default lazily, so a value set on DCManager before the
                // first call is kept.
                if (string.IsNullOrEmpty(DCManager.Instance.DCWebUrl))
                {
                    DCManager.Instance.DCWebUrl = "https://gateway.launcher.example";
                }
                DiagnosticLog.Request request = new DiagnosticLog.Request
                {
                    project="x19",
                    type = type,
                    phase = phase,
                    code = code,
                    message = message,
                    uid = uid,
                    tag1 = tag1,
                    tag2 = tag2,
                    tag3 = tag3
                };
                 // Post returns once the body is written; the response is handled on a callback,
                 // and its outcome is not reported back here.
                 UrgentLog.Post<DiagnosticLog.Request>(DCManager.Instance.DCWebUrl + DiagnosticLog.url, request);
            }
            catch (Exception ex)
            {
                // Failures are only written to the local logger, not sent as urgent logs.
                Logger.Default.Error(ex, "DC Upload error");
            }
        }
    }
}
