/*
 * One device reached over SNMP at a given IP. It reads identity data such as brand, serial, model,
 * location, description and manufacturer through parameters configured per brand in
 * SNMPConfigControl. Approving the device builds a set of watched parameters (plain values,
 * tables, toners and an error bitmask), and withdrawing approval deactivates and drops them. A
 * timer started by StartTestProcess repeatedly probes whether the device still answers as a
 * printer and switches the watched parameters on or off to match. Callbacks turn raw toner levels
 * into percentages and decode the error bitmask into DeviceErrors flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SNMPAgent.Configuration;
using static AppServerBase.Utils.RegexpUtils;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Threading;
using System.Threading.Tasks;
using AppServerBase.Utils;
using System.ComponentModel.DataAnnotations;
using static AppServerBase.Utils.ServerLog;
using SNMPAgent.DeviceControl;
using static AppServerBase.Utils.DataTableEx;

namespace SNMPAgent.SNMP
{
    public class SNMPDevice
    {
        public const string PARAM_ERROR = "error";

        public const string PARAM_DEVICE_STATUS = "device_status";
        public const string PARAM_PRINTER_STATUS = "printer_status";

        public const string PARAM_PRINTED_COUNT = "printed_count";

        public const string PARAM_TONER_COLORANT = "toner_colorant";
        public const string PARAM_TONERS = "toners";

        public static bool CheckDisabled = false;

        /// <summary>
        /// Set once InitParams has begun building the watched set for an approved device. Until
        /// then GetWatchingParam returns null and the group and active fan-outs do nothing.
        /// </summary>
        private bool watchingParams = false;
        private bool _approved = false;

        private string _group = "usual";

        /// <summary>
        /// Watched parameters keyed by config name. The dictionary is concurrent because background
        /// tasks in InitParams add to it, and it is replaced with a new empty one when approval is
        /// withdrawn.
        /// </summary>
        ConcurrentDictionary<string, IParam> DeviceParams = new ConcurrentDictionary<string, IParam>();

        SNMP snmp;
        public string ip;
        public string Brand;
        public string Manufacturer;
        public string Description;

        /// <summary>
        /// A one-shot timer that each callback re-arms, so probes never overlap.
        /// </summary>
        private System.Threading.Timer checkConnected;

        public string Group { 
            get {
                return _group;
            }
            set {
                _group = value;
                // Before watching starts the group is only stored here.
                SetParamGroup(_group);
            }
        }


        public string Serial;
        public string Model;
        public string Location;
        /// <summary>
        /// Filled by ErrorProcess from the error bitmask. HasError is true when any of its fifteen
        /// flags is set.
        /// </summary>
        public SNMPDeviceErrors DeviceErrors;
        public DateTime Created;

        public bool HasError
        {
            get
            {
                return DeviceErrors.lowPaper    ||
                    DeviceErrors.noPaper        ||
                    DeviceErrors.lowToner       ||
                    DeviceErrors.noToner        ||
                    DeviceErrors.doorOpen       ||
                    DeviceErrors.jammed         ||
                    DeviceErrors.offline        ||
                    DeviceErrors.serviceRequested ||
                    DeviceErrors.inputTrayMissing ||
                    DeviceErrors.outputTrayMissing ||
                    DeviceErrors.markerSupplyMissing ||
                    DeviceErrors.outputNearFull ||
                    DeviceErrors.outputFull     ||
                    DeviceErrors.inputTrayEmpty ||
                    DeviceErrors.overduePreventMaint;
            }
        }


        public int PrintedCount
        {
            get
            {
                // Gives 0 when not watching, when printed_count is absent, or when its value is
                // not a string holding an integer.
                var ps = GetWatchingParam(PARAM_PRINTED_COUNT);
                if (ps == null)
                {
                    return 0;
                }
                else
                {
                    int value;
                    if (int.TryParse(ps as string, out value))
                    {
                        return value;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public bool Approved
        {
            get
            {
                return _approved;
            }
            set 
            {
                // Every assignment runs InitParams. Setting true while already watching changes
                // nothing, and setting false tears the watched set down.
                _approved = value;
                InitParams();
            }
        }


        public bool Connected
        {
            get
            {
                return snmp.Connected;

            }
        }

        public bool HasTonerWarning
        {
            get
            {
                if (!DeviceParams.ContainsKey(PARAM_TONERS))
                {
                    return false;
                }
                return DeviceParams[PARAM_TONERS].HasWarning;
            }
        }
        public bool HasTonerError
        {
            get
            {
                if (!DeviceParams.ContainsKey(PARAM_TONERS))
                {
                    return false;
                }
                return DeviceParams[PARAM_TONERS].HasError;
            }
        }

        public int PrintedToday
        {
            get
            {
                // The difference between the current and previous printed_count readings, for
                // example Value "1250" and PrevValue "1200" give 50. The result is 0 while either
                // reading is empty or not an integer.
                if (!DeviceParams.ContainsKey(PARAM_PRINTED_COUNT))
                {
                    return 0;
                }
                IParam printedCount = DeviceParams[PARAM_PRINTED_COUNT];
                string ps = (printedCount as StringValue).Value;
                string pp = (printedCount as StringValue).PrevValue;
                if (string.IsNullOrEmpty(pp) || string.IsNullOrEmpty(ps))
                {
                    return 0;
                }
                try
                {
                    int c = Convert.ToInt32(ps);
                    int cp = Convert.ToInt32(pp);
                    return (c-cp);
                }
                catch
                {
                    return 0;
                }
            }
        }

        public VersionCode Version
        {
            get
            {
                return snmp.Version;
            }
        }

        public SNMPDevice(string ip)
        {
            this.ip = ip;
            snmp = new SNMP(ip);
        }

        public SNMPDevice(string ip, string connection)
        {
            this.ip = ip;
            snmp = new SNMP(ip,connection);
        }

        public void StartTestProcess()
        {
            // The timer is created unarmed and then fired once after 40 s. Each callback re-arms
            // it for 30 s, so probes run one after another instead of on a fixed period.
            checkConnected = new System.Threading.Timer(this.CheckConnected);
            int runAfter = 40*1000;
            checkConnected.Change(runAfter, -1);
        }


        public async Task<bool> TestDevice()
        {
            return await snmp.TestSNMP();
        }

        public void SetProtocol(int version)
        {
            snmp.SetVersion(version);
        }

        public bool IsPrinter()
        {
            return snmp.IsPrinter();
        }

        public void GetDeviceData()
        {
                // Brand is read first because every later GetDeviceParam call picks its config by
                // Brand, falling back to "default" while Brand is null.
                Brand = GetBrand();
                if (Brand!=null)
                {
                    Brand = Brand.ToLower();
                }
                Serial = GetDeviceParam("serial")?.ToString();
                Location = GetDeviceParam("location")?.ToString();
                Model = GetDeviceParam("model")?.ToString();
                Description = GetDeviceParam("description")?.ToString();

                var deviceStr = GetMainDeviceString();
                if (deviceStr!=null && deviceStr.ContainsKey("MFG"))
                {
                    // Manufacturer is the first comma-separated value of the MFG entry.
                    Manufacturer = deviceStr["MFG"]?[0];
                }
        }

        

        private string GetBrand()
        {
            // Brand is the first word of the SNMP base data, so "ABC Printer 500" gives "ABC".
            // Blank text, or a single word with no space, gives null.
            var basedata = snmp.BaseData.Trim();
            if (basedata=="")
            {
                return null;
            }

            if (basedata.IndexOf(" ")<=0)
            {
                return null;
            }
            basedata = basedata.Substring(0, basedata.IndexOf(" "));
            return basedata;
        }
        
        

        public ISnmpData GetDeviceParam(string ParamName)
        {
            ConfigParam paramConfig = SNMPConfigControl.GetConfigParam(ParamName, Brand ?? "default");
            if (paramConfig == null)
            {
                return null;
            }

            return GetDeviceParam(paramConfig);
        }



        public ISnmpData GetDeviceParam(ConfigParam paramConfig)
        {
            
            var alternatives = paramConfig.OIDS;

            // The primary OID is tried first, then each alternative in order. The first non-null
            // answer wins, and null means none answered.
            var ret = snmp.GetDeviceParam(paramConfig.OID);
            if (ret == null)
            {
                if (alternatives!=null && alternatives.Count>0)
                {
                    foreach (string oid in alternatives)
                    {
                        ret = snmp.GetDeviceParam(oid);
                        if (ret!=null)
                        {
                            return ret;
                        }
                    }
                }
            }

            return ret;
        }

        public List<Variable> GetDeviceTable(ConfigParam paramConfig)
        {
            return snmp.GetDeviceTable(paramConfig);
        }

        public object GetWatchingParam(string ParamName)
        {
            // Also null while the background task that creates this parameter has not yet added
            // it.
            if (!watchingParams || !DeviceParams.ContainsKey(ParamName))
            {
                return null;
            }

            return DeviceParams[ParamName].GetValue();
        }

        /// <summary>
        /// Pairs each toner row with a colorant row through ColorantIndex, which is 1-based, so
        /// index 3 picks the third colorant row. An index of 0 or a non-number leaves the toner
        /// without ColorantValue, as does an out-of-range index, which is also logged. Null comes
        /// back when either table is unavailable.
        /// </summary>
        public List<JObject> GetTonerList()
        {
            JProperty GetProperty(DataRow dr, string name)
            {
                return new JProperty(name, dr[name].ToString());
            }

            DataTable tonerData = GetWatchingParam(PARAM_TONERS) as DataTable;
            DataTable colorantData = GetWatchingParam(PARAM_TONER_COLORANT) as DataTable;
            if (tonerData == null || colorantData == null)
            {
                return null;
            }

            List<JObject> ret = new List<JObject>();

            for (int i = 0; i < tonerData.Rows.Count; i++)
            {
                var row = tonerData.Rows[i];
                DataRow colorantRow = null;
                try
                {
                    int colorantIndex;
                    if (row["ColorantIndex"]!=null &&
                        int.TryParse(row["ColorantIndex"].ToString(), out colorantIndex) &&
                        colorantIndex-1 >=0)
                    {
                        colorantRow = colorantData.Rows[colorantIndex-1];
                    }
                }
                catch (Exception ex)
                {
                    ServerLog.LogError(ex.Message + "\n\n" + ex.StackTrace, "");
                }
                
                // order is the row's position in the toner table, starting at 0.
                JObject toner = new JObject 
                {
                    new JProperty("order", i),
                    GetProperty(row, "SuppliesType"),
                    GetProperty(row, "SuppliesDescription"),
                    GetProperty(row, "SupplyUnit"),
                    GetProperty(row, "SupplyLevel"),
                    GetProperty(row, "SuppliesPercentValue"),
                    GetProperty(row, "SuppliesMaxCapacity")
                };
                if (colorantRow != null)
                {
                    toner.Add(GetProperty(colorantRow, "ColorantValue"));
                }


                ret.Add(toner);

            }
            return ret;
        }



        private void CheckConnected(object source)
        {
            CheckConnected();
            int runAfter = 30 * 1000;
            checkConnected?.Change(runAfter, -1);
        }


        public void CheckConnected()
        {
                // The device counts as connected when it answers the printer probe, and the result
                // switches every watched parameter on or off.
                bool c = snmp.IsPrinter();
                SetParamsWatch(c);
        }

        private void SetParamGroup(string group)
        {
            // Nothing to do until approval has started the watched set.
            if (!_approved || !watchingParams)
            {
                return;
            }
            foreach (var paramKey in DeviceParams.Keys)
            {
                DeviceParams[paramKey].SetGroup(group);
            }
        }

        public void SetParamsWatch(bool active)
        {
            if (!_approved || !watchingParams)
            {
                return;
            }
            foreach (var paramKey in DeviceParams.Keys)
            {
                DeviceParams[paramKey].Active = active;
            }
        }

        void InitParams()
        {
            // Withdrawal deactivates each parameter, then swaps in an empty dictionary so old
            // parameters are no longer reachable.
            if (!_approved)
            {
                watchingParams = false;
                foreach (var param in DeviceParams.Values)
                    param.Active = false;
                DeviceParams = new ConcurrentDictionary<string, IParam>();
                return;
            }
            // Approving again while watching keeps the existing parameters.
            if (watchingParams)
            {
                return;
            }

            watchingParams = true;

            // Each param is built on its own task and not awaited, so DeviceParams fills in over
            // time after approval returns. A withdrawal meanwhile replaces DeviceParams, and the
            // late params go into the set they were built for.
            var deviceParams = DeviceParams;
            var paramList = SNMPConfigControl.GetNonSystemParamList(Brand ?? "default");
            Task task=null;
            var tasks = new List<Task>();

            foreach (var param in paramList)
            {
                // If the list repeats a name, each copy starts its own task and TryAdd keeps
                // whichever finishes first.
                if (!DeviceParams.ContainsKey(param.Name))
                {
                    task = Task.Run(() => {
                        IParam newParam = null;
                        // Toners get TonerLevelProcess to turn raw levels into percentages. Other
                        // tables become TableParam, and everything else becomes StringValue.
                        if (param.Name == PARAM_TONERS)
                        {
                            newParam = new TonersTable(this, param, TonerLevelProcess);
                        } else if (param.IsTable)
                        {
                            newParam = new TableParam(this, param);
                        }
                        else
                        {
                            newParam = new StringValue(this, param);
                        }

                        if (newParam!=null)
                        {
                            deviceParams.TryAdd(param.Name, newParam);
                        }

                    });
                    tasks.Add(task);
                }
            }

            // The error parameter is added on this thread rather than by a task, with ErrorProcess
            // decoding its value.
            var pEr = SNMPConfigControl.GetConfigParam(PARAM_ERROR, Brand ?? "default");
            if (pEr!=null)
            {
                DeviceParams.TryAdd(PARAM_ERROR, new StringValue(this, pEr, ErrorProcess));
            }
        }

        private string GetNumereticParam(string value)
        {
            // Takes the first run of hex digits and returns "0" when there is none.
            var values = ListMatches("[0-9A-Fa-f]+", value);
            if (values==null || values.Count==0)
            {
                return "0";
            }

            return values[0];
        }

        private string ErrorProcess(object sender, string value, int maxValue)
        {
            // For example "8" becomes binary "1000", is padded to "00001000" and then to
            // "0000100000000000", which sets doorOpen at position 4. A value of up to 8 bits is
            // treated as the first byte and zero-filled on the right to 16 positions. Longer
            // values are zero-padded on the left instead, so "4080" becomes "0100000010000000",
            // setting noPaper and inputTrayMissing.
            var hexDigits = GetNumereticParam(value);
            // The hex digits are written out as a binary string.
            var status = Convert.ToString(int.Parse(hexDigits, System.Globalization.NumberStyles.HexNumber), 2);

            if (status.Length<=8)
            {
                for(int i = status.Length; i < 8; i++)
                {
                    status = "0" + status;
                }
                for(int i = status.Length; i < 16; i++)
                {
                    status = status + "0";
                }
            } else
            {
                for(int i = status.Length; i < 16;i++)
                {
                    status = "0"+status;
                }
            }


            DeviceErrors.lowPaper = status[0] == '1';
            DeviceErrors.noPaper = status[1] == '1';
            DeviceErrors.lowToner = status[2] == '1';
            DeviceErrors.noToner = status[3] == '1';
            DeviceErrors.doorOpen = status[4] == '1';
            DeviceErrors.jammed = status[5] == '1';
            DeviceErrors.offline = status[6] == '1';
            DeviceErrors.serviceRequested = status[7] == '1';
            DeviceErrors.inputTrayMissing = status[8] == '1';
            DeviceErrors.outputTrayMissing = status[9] == '1';
            DeviceErrors.markerSupplyMissing = status[10] == '1';
            DeviceErrors.outputNearFull = status[11] == '1';
            DeviceErrors.outputFull = status[12] == '1';
            DeviceErrors.inputTrayEmpty = status[13] == '1';
            DeviceErrors.overduePreventMaint = status[14] == '1';

            // The parameter keeps the hex digits, not the decoded flags.
            return hexDigits;
        }

        /// <summary>
        /// Returns the level as a percentage of maxValue, so 350 with a max of 700 gives "50". Text
        /// that is not a number, and a max of zero or less, pass through unchanged.
        /// </summary>
        private string TonerLevelProcess(object sender, string value, int maxValue)
        {
            if (!double.TryParse(value, out double level))
            {
                return value;
            }

            if (maxValue <= 0)
            {
                return value;
            }

            double percentLevel = (level * 100) / maxValue;

            return percentLevel.ToString();
        }



        public List<IParam> GetWatchingParams()
        {
            // Uses Brand as it is, without the "default" fallback used elsewhere. TableParam
            // values are left out, and so is any key missing from that list.
            var nonSystemList = SNMPConfigControl.GetNonSystemParamList(Brand);
            var nonSystemParamNames = nonSystemList.Select(param => param.Name);
            var paramsDict = DeviceParams.Where(p => 
                !(p.Value is TableParam) &&
                nonSystemParamNames.Contains(p.Key))
                .ToDictionary(p => p.Key, p => p.Value);
            return paramsDict.Values.ToList();
            
        }

        private Dictionary<string, string[]> GetMainDeviceString()
        {
            var ret = new Dictionary<string, string[]>();
            // For example "MFG:ABC;MDL:X1,X2;" yields MFG mapped to [ABC] and MDL mapped to [X1,
            // X2].
            var str = GetDeviceParam("main_data_string")?.ToString();
            if (str == null)
            {
                return null;
            }

            // Each match is a "KEY:value;" entry. The key is split at the first colon and the
            // trailing semicolon is dropped; a last entry with no semicolon is not matched.
            var lines = ListMatches("[^:;]*:[^;]*;", str);

            foreach (var line in lines)
            {
                var key = line.Substring(0, line.IndexOf(":"));
                var data = line.Substring(line.IndexOf(":") + 1);
                data = data.Substring(0, data.Length - 1);

                // A repeated key keeps its first value.
                ret.TryAdd(key, data.Split(","));
            }

            // A string with no complete entries gives null, the same as a missing string.
            if (ret.Count==0)
            {
                return null;
            }

            return ret;
        }


    }
}
