/*
 * Shared response wrappers for JSON APIs, plus a singleton that decides staged-rollout eligibility
 * by channel. The singleton also reads an integer rate from the common-setting service with a
 * blocking POST.
 */
using Lanvato.Core.Utils;
using Newtonsoft.Json;
using System;
using Updater.Manager.Log;
using Version = System.Version;
namespace Updater.Manager.GrayUpdate
{
    [Serializable]
    public class ResponseBase
    {
        public int code
        {
            get;
            set;
        }
        public string message
        {
            get;
            set;
        }
    }
    [Serializable]
    public class EntityBase 
    {
        public string entity_id
        {
            get; set;
        }
    }
    [Serializable]
    public class EntityResponse<EntityType>: ResponseBase where EntityType:EntityBase
    {
        public EntityType entity
        {
            get;
            set;
        }
    }

    class GrayManager : Singleton<GrayManager>
    {
        /// <summary>
        /// Staged rollout is offered only on the "zenvalor" channel, and the comparison is ordinal
        /// and case-sensitive.
        /// </summary>
        public bool CanGray()
        {
            if (!string.Equals(Update.Config.UpdateConfig.ChannelName,"zenvalor"))
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// Returns 0 when the setting is absent, the request fails or the value is not an integer:
        /// "30" gives 30, while "abc" or "30%" gives 0. The result is not range-checked, so
        /// negative values or values over 100 pass through.
        /// </summary>
        public int GetGrayRate(string graySetting)
        {
            string settingData = GetCommonSetting(graySetting);
            if(string.IsNullOrEmpty(settingData))
            {
                return 0;
            }
            int rate;
            if(Int32.TryParse(settingData,out rate))
            {
                return rate;
            }
            return 0;
        }
        public static string GetCommonSetting(string settingKey)
        {
            CommonSetting.Request request = new CommonSetting.Request();
            request.key = settingKey;
            // If no config has been loaded, a fresh AppConfig supplies the default server.
            // PostSync returns null on any error or non-200 status, and this method then returns
            // null too.
            string result = UrgentLog.PostSync((UpdateManager.AppConfig ?? new Updater.Config.AppConfig()).CommonSettingServer + CommonSetting.url, request);
            if(string.IsNullOrEmpty(result))
            {
                return null;
            }
            // Any missing level in the reply gives null. A body that is not valid JSON throws to
            // the caller, since only the HTTP call is guarded.
            return JsonConvert.DeserializeObject<EntityResponse<CommonSetting.Entity>>(result)?.entity?.value;
        }
    }
}
