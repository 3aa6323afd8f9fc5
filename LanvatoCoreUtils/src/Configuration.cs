/*
 * Loads a configuration subclass from a JSON file through JsonHelper, or builds a default one when
 * nothing is read. The helper is stored on the instance so that later Save calls write back to
 * that same file.
 */
namespace Lanvato.Core.Utils{
    public abstract class Configuration{
        protected JsonHelper m_confHelper;
        protected Configuration(){ }

        public void Save(){
            if (m_confHelper != null){
                m_confHelper.SetEntity(this);
            }
        }

        public static ConfigType Create<ConfigType>(string filename) where ConfigType : Configuration, new(){
            var val = default(ConfigType);
            FileHandler.CreateDir(FileHandler.GetFileDir(filename));

            var helper = JsonHelper.Create<ConfigType>(filename);
            val = helper.GetEntity<ConfigType>(val);

            var isCreate = false;

            if (val == null){
                isCreate = true;
                val = new ConfigType();
            }
            val.m_confHelper = helper;

            // Only a newly built default is written here, so the file exists after the first run.
            if (isCreate)
                val.Save();

            return val;
        }
    }
}
