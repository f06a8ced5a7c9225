/*
 * Loads printer parameter definitions from JSON files in the cfg folder into PrinterConf, one
 * ParamSet per file keyed by the file name without extension. "default" is the base set and other
 * keys are brand overrides. Lookups let a brand's entry for a parameter win, with the default
 * filling the rest, and lists split into system and non-system by
 * ServerConfig.ConfData.SystemParams. SetParams edits log settings in the loaded objects, writes
 * every set back and then refreshes DeviceControl.DevicesModel. ReadConfiguraion must run before
 * lookups.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SNMPAgent.Configuration
{
    /// <summary>
    /// Per-group logging and notification settings; OptIn means only members marked JsonProperty
    /// are read or written.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfigGroup
    {
        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("log_period")]
        public Single LogPeriod { get; set; }

        [JsonProperty("log_units")]
        public string LogUnits { get; set; }

        [JsonProperty("trigger_enabled")]
        public bool TriggerEnabled { get; set; }

        [JsonProperty("sign_notify_value_warning")]
        public string SignNotifyWarning { get; set; }

        [JsonProperty("notify_value_warning")]
        public Single ValueNotifyWarning { get; set; }

        [JsonProperty("sign_notify_value_error")]
        public string SignNotifyError { get; set; }

        [JsonProperty("notify_value_error")]
        public Single ValueNotifyError { get; set; }
    }

    /// <summary>
    /// Maps a raw integer value to its description text.
    /// </summary>
    public class ConfigAlias
    {
        public Int32 value { get; set; }
        public string descr { get; set; }
    }

    public class ConfigTableColumn
    {
        /// <summary>
        /// With a private setter, Json.NET fills this preset list in place when reading
        /// "value_aliases".
        /// </summary>
        public List<ConfigAlias> value_aliases { get; private set; } = new List<ConfigAlias>();

        public string name { get; set; }
        public string oid { get; set; }
        public bool checkColumn { get; set; }

        public bool HasAliases => value_aliases != null && value_aliases.Count > 0;

        /// <summary>
        /// Without aliases the input comes back unchanged; with aliases it is matched against each
        /// alias value's decimal text, and no match gives null, not the input. Example: aliases {1:
        /// "ready"} map "1" to "ready", while "01" or "2" give null.
        /// </summary>
        public string GetAliasesValue(string value)
        {
            if (!HasAliases)
                return value;

            ConfigAlias conf_name = value_aliases.Where(va => va.value.ToString().Equals(value)).FirstOrDefault();
            return conf_name?.descr;
        }
    }

    /// <summary>
    /// OptIn JSON mapping of one parameter; it counts as a table when Columns has at least one
    /// entry.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class ConfigParam
    {

        /// <summary>
        /// Parameter name from the config [prn_speed etc]
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// OID paramter [0.0.0.231.1.2]
        /// </summary>
        [JsonProperty("oid")]
        public string OID { get; set; }

        [JsonProperty("alt_oids")]
        public List<string> OIDS { get; set; }

        /// <summary>
        /// Parameter description
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Columns list for table OID
        /// </summary>
        [JsonProperty("columns")]
        public List<ConfigTableColumn> Columns { get; private set; } = new List<ConfigTableColumn>();

        public bool IsTable => Columns != null && Columns.Count > 0;

        /// <summary>
        /// Aliases for parameter
        /// </summary>
        [JsonProperty("value_aliases")]
        public List<ConfigAlias> ValueAliases { get; private set; } = new List<ConfigAlias>();

        /// <summary>
        /// Using for calculating statistics
        /// </summary>
        [JsonProperty("statistics")]
        public bool Statistics { get; set; }

        /// <summary>
        /// Logging settings for parameter brand by brand
        /// </summary>
        [JsonProperty("log_settings")]
        public List<ConfigGroup> LogSettings { get; private set; } = new List<ConfigGroup>();

        /// <summary>
        /// Looks up the settings for the given group name, falls back to the group named "usual",
        /// and returns null if neither exists.
        /// </summary>
        public ConfigGroup GetGroup(string name)
        {
            ConfigGroup cg = LogSettings
                            .Where(st => st.Group == name)
                            .FirstOrDefault();

            if (cg == null)
                cg = LogSettings.Where(st => st.Group == "usual").FirstOrDefault();

            return cg;
        }

        public ConfigTableColumn GetColumn(string name) => Columns.Where(pr => pr.name == name).FirstOrDefault();

        public List<string> GetWatchableColumns() => Columns.Where(pr => pr.checkColumn).Select(pr => pr.name).ToList();

        public bool HasAliases => ValueAliases != null && ValueAliases.Count > 0;

        /// <summary>
        /// Same rules as ConfigTableColumn.GetAliasesValue, applied to the parameter's own
        /// ValueAliases.
        /// </summary>
        public string GetAliasesValue(string value)
        {
            if (!HasAliases)
                return value;

            ConfigAlias conf_name = ValueAliases.Where(va => va.value.ToString().Equals(value)).FirstOrDefault();
            return conf_name?.descr;
        }

        /// <summary>
        /// Stores the caller's list itself, so every parameter given the same list shares one
        /// instance.
        /// </summary>
        public void SetLogSettings(List<ConfigGroup> settings) => LogSettings = settings;
    }

    /// <summary>
    /// Root object of each cfg file; param_list is read from the JSON key of the same name.
    /// </summary>
    public class ParamSet
    {
        public List<ConfigParam> param_list { get; private set; } = new List<ConfigParam>();
    }

    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message) : base(message)
        {
        }
    }

    public static class SNMPConfigControl
    {
        public static Dictionary<string, ParamSet> PrinterConf = new Dictionary<string, ParamSet>();

        public static void ReadConfiguraion()
        {
            string dirPath = AppDomain.CurrentDomain.BaseDirectory + "/cfg";

            if (!Directory.Exists(dirPath))
                return;

            // Any path containing "config.json" is excluded, including names that merely end with
            // it.
            IEnumerable<string> files = Directory.GetFiles(dirPath, "*.json")
                                        .Where(fl => !fl.Contains("config.json"));


            foreach (string file in files)
            {
                try
                {
                    string filename = Path.GetFileName(file);

                    string text = File.ReadAllText(file, System.Text.Encoding.UTF8);
                    ParamSet conf = JObject.Parse(text).ToObject<ParamSet>();

                    // The key is the name before the last dot: "hp.json" becomes "hp".
                    filename = filename.Substring(0, filename.LastIndexOf("."));

                    // Add throws on a key already present, so reading twice skips every file
                    // already loaded; parse errors are likewise written to the console and the
                    // file is skipped.
                    PrinterConf.Add(filename, conf);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static void WriteConfiguration()
        {
            string dirPath = AppDomain.CurrentDomain.BaseDirectory + "/cfg";

            if (!Directory.Exists(dirPath))
                Directory.CreateDirectory(dirPath);

            foreach (string name in PrinterConf.Keys)
            {
                try
                {
                    // A "config" entry is never written back.
                    if (name == "config")
                        continue;

                    JObject jo = JObject.FromObject(PrinterConf[name]);

                    File.WriteAllText(dirPath + "/" + name.ToString() + ".json", jo.ToString(), System.Text.Encoding.UTF8);

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Не возможно записать файл конфигурации бренда - " + name + ". " + ex.Message);

                    continue;
                }
            }
        }

        private static ConfigParam GetParam(List<ConfigParam> paramList, string name)
        {
            ConfigParam param = paramList
                                .Where(pr => pr.Name == name)
                                .FirstOrDefault();

            return param;
        }

        public static ConfigParam GetConfigParam(string paramName, string brand = "default")
        {
            // An empty configuration is always an error; a missing brand is an error only when
            // there is also no default set.
            if (PrinterConf.Count == 0)
                throw new ConfigurationException("Configuration wasnt read or missing");

            if (brand != "default" && !PrinterConf.ContainsKey(brand) && !PrinterConf.ContainsKey("default"))
                throw new ConfigurationException("Configuration for " + brand + " not found");

            //check unic configuration for brand
            if (PrinterConf.ContainsKey(brand))
            {
                // The brand entry comes first: for brand "hp" without its own "toner" parameter,
                // the default set's "toner" is returned, and if neither has it, null.
                ConfigParam param = GetParam(PrinterConf[brand].param_list, paramName);

                if (param != null)
                    return param;
            }

            //check on default configuration
            if (PrinterConf.ContainsKey("default"))
                return GetParam(PrinterConf["default"].param_list, paramName);

            // Reached only when there is no default set, for example when "default" is requested
            // while only brand files were loaded.
            return null;
        }

        public static List<ConfigParam> GetSystemParamList(string brand = "default")
        {
            List<ConfigParam> list = GetParamList(brand);

            if (list == null)
                return null;

            // Keeps only parameters whose names appear in ServerConfig.ConfData.SystemParams; the
            // non-system variants keep the rest.
            list = list.Where(pr => ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();

            return list;
        }

        public static List<ConfigParam> GetNonSystemParamList(string brand = "default")
        {
            List<ConfigParam> list = GetParamList(brand);

            if (list == null)
                return null;

            list = list.Where(pr => !ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();

            return list;
        }

        public static List<ConfigParam> GetNonSystemParamListWO(string brand = "default")
        {
            // Uses the brand's own list without merging it with the default set, and the indexer
            // throws KeyNotFoundException for an unknown brand. The filtered list is new but holds
            // the same ConfigParam objects, so changes to them alter the loaded configuration.
            List<ConfigParam> list = PrinterConf[brand].param_list;

            if (list == null)
                return null;

            list = list.Where(pr => !ServerConfig.ConfData.SystemParams.Contains(pr.Name)).ToList();

            return list;
        }

        public static List<ConfigParam> GetParamList(string brand = "default")
        {
            if (PrinterConf.Count == 0)
                return null;

            // Requires a "default" entry once anything is loaded; the copy is a new list, so
            // replacing items leaves the default set intact.
            List<ConfigParam> commonParamList = new List<ConfigParam>(PrinterConf["default"].param_list);

            if (brand != "default" && PrinterConf.ContainsKey(brand))
            {
                //проверяем есть ли настройки для конткретного бренда и дополняем базовые
                List<ConfigParam> brandParamList = PrinterConf[brand].param_list;

                // Brand entries replace default entries of the same name, ignoring case, and
                // brand-only parameters are not added. Example: default [speed, toner] and hp
                // [Toner, color] give [speed, hp's Toner].
                for (int k = 0; k < commonParamList.Count; k++)
                {
                    ConfigParam bParam = commonParamList[k];

                    foreach (ConfigParam cParam in brandParamList)
                    {
                        if (bParam.Name.ToLower() == cParam.Name.ToLower())
                            commonParamList[k] = cParam;
                    }
                }
            }

            return commonParamList;
        }

        /// <summary>
        /// Updates parameters with device default configuration file and writes configuration in cfg folder
        /// </summary>
        /// <param name="paramList"></param>
        public static void SetParams(List<ConfigParam> paramList)
        {
            // Every loaded key, "default" included, is visited. For each incoming parameter, the
            // same-named non-system parameter in that set takes over its LogSettings list, while
            // system parameters and names absent from a set are left alone.
            foreach (string brand in PrinterConf.Keys)
            {
                foreach (ConfigParam confParam in paramList)
                {
                    ConfigParam conf = GetNonSystemParamListWO(brand)
                                        .Where(pr => pr.Name == confParam.Name)
                                        .FirstOrDefault();

                    if (conf != null)
                        conf.SetLogSettings(confParam.LogSettings);
                }
            }

            // Files are rewritten only after all sets are updated, and only then is
            // UpdateDeviceGroupParams called.
            WriteConfiguration();

            DeviceControl.DevicesModel.UpdateDeviceGroupParams();
        }
    }
}
