/*
 * Request and response shapes for the common-setting lookup: the request names a key, and the
 * response entity carries the value as a string.
 */
using System;

namespace Updater.Manager.GrayUpdate
{
    public class CommonSetting
    {
        public static string url = "/pc-common-setting";

        [Serializable]
        public class Request
        {
            public string key
            {
                get;
                set;
            }
        }
        [Serializable]
        public class Entity : EntityBase
        {
            public string value
            {
                get;
                set;
            }
        }
    }
}
