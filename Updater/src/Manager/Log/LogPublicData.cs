using System;

namespace Updater.Manager.Log
{
    /// <summary>
    /// Device and user fields that every report carries.
    /// </summary>
    [Serializable]
    public class LogPublicData
    {
        /// <summary>
        /// The lowercase property names are the JSON keys sent to the log services, so renaming one
        /// changes the payload.
        /// </summary>
        public string os_type { get; set; }
        public string mac_address { get; set; }
        public string udid { get; set; }
        public string app_ver { get; set; }
        public string device_id { get; set; }
        public string phone_model { get; set; }
        public string urs { get; set; }
        public string uid { get; set; }
        public string extra { get; set; }
        public string app_name { get; set; }

        public LogPublicData()
        {
        }

        public LogPublicData(string os_type, string mac_address, string udid, string app_ver, string device_id,
            string phone_model, string urs, string uid, string extra, string app_name)
        {
            this.os_type = os_type;
            this.mac_address = mac_address;
            this.udid = udid;
            this.app_ver = app_ver;
            this.device_id = device_id;
            this.phone_model = phone_model;
            this.urs = urs;
            this.uid = uid;
            this.extra = extra;
            this.app_name = app_name;
        }

        /// <summary>
        /// Shallow copy of all ten fields. A null data throws NullReferenceException before any
        /// field is set.
        /// </summary>
        public LogPublicData(LogPublicData data)
            : this(data.os_type, data.mac_address, data.udid, data.app_ver, data.device_id,
                  data.phone_model, data.urs, data.uid, data.extra, data.app_name)
        {
        }
    }
}
