/*
 * Reads and writes JSON files with Newtonsoft.Json. GetJSON and SetJSON work on any path.
 * SetVersinToConfig reloads Config.json through jsonPath, a bare name resolved against the working
 * directory, changes one product's version and writes the whole config back.
 */
using Newtonsoft.Json;
using System.IO;
using System.Linq;
using System.Text;

namespace UpdaterBRARITIA
{
    static class WorkJSON
    {
        public static string jsonPath = "Config.json";

        /// <summary>
        /// Полчение массива данных из JSON
        /// </summary>
        public static T GetJSON<T>(string jsonPath)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(jsonPath, Encoding.Default));
        }
        /// <summary>
        /// Запись массива данных в JSON
        /// </summary>
        public static void SetJSON<T>(string jsonPath, T object_Set)
        {
            string json = JsonConvert.SerializeObject(object_Set);
            File.WriteAllText(jsonPath, json);
        }

        public static void SetVersinToConfig(int id, string version)
        {
            Config config = GetJSON<Config>(jsonPath);
            // FirstOrDefault yields null for an unknown id, so the assignment then throws a
            // NullReferenceException.
            config.apps.Where(t => t.id == id).FirstOrDefault().version = version;
            SetJSON<Config>(jsonPath, config);
        }
    }
}
