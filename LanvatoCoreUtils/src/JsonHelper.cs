using Newtonsoft.Json;

namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Reads and writes one object as an indented JSON file.
    /// </summary>
    public class JsonHelper
    {
        private string m_file;

        public static JsonHelper Create<T>(string file)
        {
            return new JsonHelper { m_file = file };
        }

        /// <summary>
        /// Returns fallback when the file is missing, empty or not valid JSON.
        /// </summary>
        public T GetEntity<T>(T fallback)
        {
            var text = FileHandler.Read(m_file).Data;
            if (string.IsNullOrEmpty(text))
            {
                return fallback;
            }
            try
            {
                var entity = JsonConvert.DeserializeObject<T>(text);
                return entity == null ? fallback : entity;
            }
            catch (JsonException e)
            {
                Logger.Default.Error(e, "JsonHelper GetEntity " + m_file);
                return fallback;
            }
        }

        public FileResponse SetEntity(object entity)
        {
            return FileHandler.Write(m_file, JsonConvert.SerializeObject(entity, Formatting.Indented));
        }

        public static string ToJson(object entity)
        {
            return JsonConvert.SerializeObject(entity);
        }
    }
}
