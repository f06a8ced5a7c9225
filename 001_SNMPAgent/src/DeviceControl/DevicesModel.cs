/*
 * Keeps the agent's in-memory set of SNMP printers, keyed by serial, and mirrors every change to
 * the database. InitData must run first: it creates the upload helper, then loads each stored
 * device, starts its test process and adds it to the shared dictionary. The add, approval and edit
 * methods change the in-memory device first and then persist it through SaveDevice, which inserts
 * or updates the row with that serial. The JSON builders read the same dictionary. GetUploadJson
 * combines the approved devices, a signature over their JSON and per-parameter statistics since
 * the last successful upload, and UploadData hands that text to the upload helper.
 */
using AppServerBase.Utils;
using SNMPAgent.Configuration;
using SNMPAgent.License;
using SNMPAgent.SNMP;
using SNMPAgent.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SNMPAgent.DeviceControl
{
    public static class DevicesModel
    {
        /// <summary>
        /// Shared by every method here and keyed by serial, so a device that changes IP keeps its
        /// entry. The concurrent type lets callers on different threads read and modify the set.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SNMPDevice> Devices = new ConcurrentDictionary<string, SNMPDevice>();
        /// <summary>
        /// Stays null until InitData runs, and UploadData returns false while it is null.
        /// </summary>
        private static DeviceDataUpload dataUpload;

        public static void InitData()
        {
            dataUpload = new DeviceDataUpload(ServerConfig.ConfData.UploadHours);
            using (var devEntity = new DeviceEntityModel())
                foreach (var device in devEntity.Devices.ToArray())
                {
                    // Created is parsed with DateTime.Parse, which reads the "yyyy-MM-dd HH:mm:ss"
                    // text that SaveDevice writes. A row it cannot parse throws and stops the loop
                    // at that row.
                    SNMPDevice newDevice = new SNMPDevice(device.IP)
                    {
                        Group = device.Group,
                        Brand = device.Manufacturer,
                        Manufacturer = device.ManufacturerFull,
                        Description = device.Description,
                        Serial = device.Serial,
                        Model = device.Model,
                        Location = device.Location,
                        Created = DateTime.Parse(device.Created),
                        Approved = device.Approved == 1
                    };
                    newDevice.SetProtocol(device.ProtocolVersion);
                    newDevice.CheckConnected();
                    newDevice.StartTestProcess();
                    // TryAdd keeps the first device loaded for a serial. A later row with the same
                    // serial is not added, although its test process has already been started.
                    Devices.TryAdd(newDevice.Serial, newDevice);
                }
        }

        public static void ClearNonApprovedDevices()
        {

            // The loop runs over a snapshot of the values, so removing entries does not change
            // what is being enumerated. Entries leave memory first, then the rows are deleted from
            // the database.
            List<SNMPDevice> toRemove = new List<SNMPDevice>(Devices.Values);
            foreach (var device in toRemove.ToArray())
                if (!device.Approved)
                    Devices.TryRemove(device.Serial, out _);
            DBDevice devdb = new DBDevice();
            devdb.DeleteUnapprovedDevices();

        }


        #region Controller settings

        /// <summary>
        /// Lists only unapproved devices, with the short field set. An empty dictionary returns {}
        /// with no "devices" key. Devices that are all approved give "devices": [].
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetUnapprovedDevices()
        {
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            Newtonsoft.Json.Linq.JArray deviceList = new Newtonsoft.Json.Linq.JArray();
            if (Devices.Values.Count == 0)
                return result;

            foreach (var device in Devices.Values.Where((dev) => !dev.Approved))
            {
                var deviceData = GetGeneralDeviceData(device);
                deviceList.Add(deviceData);
            }

            result.Add(new Newtonsoft.Json.Linq.JProperty("devices", deviceList));
            return result;
        }

        /// <summary>
        /// Lists every device, approved or not, with the extended field set. As in
        /// GetUnapprovedDevices, an empty dictionary returns {} without a "devices" key.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetDevices()
        {
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            Newtonsoft.Json.Linq.JArray deviceList = new Newtonsoft.Json.Linq.JArray();
            if (Devices.Values.Count == 0)
                return result;

            foreach (var device in Devices.Values)
            {
                var deviceData = GetExtendedDeviceData(device);
                deviceList.Add(deviceData);
            }

            result.Add(new Newtonsoft.Json.Linq.JProperty("devices", deviceList));
            return result;
        }

        /// <summary>
        /// Only approved devices go into the upload payload and its signature; with none, "devices"
        /// is an empty array.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetUploadDevices()
        {
            Newtonsoft.Json.Linq.JObject result = new Newtonsoft.Json.Linq.JObject();
            Newtonsoft.Json.Linq.JArray deviceList = new Newtonsoft.Json.Linq.JArray();
            foreach (var device in Devices.Values.Where((dev) => dev.Approved))
            {
                var deviceData = GetExtendedDeviceData(device);
                deviceList.Add(deviceData);
            }

            result.Add(new Newtonsoft.Json.Linq.JProperty("devices", deviceList));
            return result;
        }

        /// <summary>
        /// Short form used for unapproved devices. Both status fields come from the device's
        /// watched parameters rather than from fixed properties.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetGeneralDeviceData(SNMPDevice device)
        {
            Newtonsoft.Json.Linq.JObject jdevice = new Newtonsoft.Json.Linq.JObject();
            jdevice.Add("IP", device.ip);
            jdevice.Add("serial", device.Serial);
            jdevice.Add("location", device.Location);
            jdevice.Add("model", device.Model);
            jdevice.Add("description", device.Description);
            jdevice.Add("brand", device.Brand);
            jdevice.Add("manufacturer", device.Manufacturer);
            jdevice.Add("connected", device.Connected);
            jdevice.Add("approved", device.Approved);

            jdevice.Add(new Newtonsoft.Json.Linq.JProperty("device_status", device.GetWatchingParam("device_status")));
            jdevice.Add(new Newtonsoft.Json.Linq.JProperty("printer_status", device.GetWatchingParam("printer_status")));
            jdevice.Add("device_error", device.HasError);
            return jdevice;
        }

        /// <summary>
        /// Fixed fields are added first, so a watched parameter whose name matches an existing key,
        /// such as "model", is skipped and the fixed value wins. "broken" is always false. The
        /// toner list comes last.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetExtendedDeviceData(SNMPDevice device)
        {
            Newtonsoft.Json.Linq.JObject jdevice = new Newtonsoft.Json.Linq.JObject();
            jdevice.Add("IP", device.ip);
            jdevice.Add("serial", device.Serial);
            jdevice.Add("location", device.Location);
            jdevice.Add("group", device.Group);
            jdevice.Add("model", device.Model);
            jdevice.Add("description", device.Description);
            jdevice.Add("brand", device.Brand);
            jdevice.Add("manufacturer", device.Manufacturer);
            jdevice.Add("connected", device.Connected);
            jdevice.Add("approved", device.Approved);
            jdevice.Add("printed_today", device.PrintedToday);
            jdevice.Add("toner_warning", device.HasTonerWarning);
            jdevice.Add("toner_error", device.HasTonerError);
            jdevice.Add("device_error", device.HasError);
            jdevice.Add("broken", false);
            jdevice.Add("device_errors",Newtonsoft.Json.Linq.JObject.FromObject( device.DeviceErrors));
            foreach (var watch in device.GetWatchingParams())
            {
                if (!jdevice.ContainsKey(watch.Name))
                {
                    jdevice.Add(watch.Name, (watch as StringValue).Value);
                }
            }


            jdevice.Add(new Newtonsoft.Json.Linq.JProperty("toners", device.GetTonerList()));
            return jdevice;
        }

        /// <summary>
        /// Upsert by serial, using a fresh context per call. A new row gets Created as the current
        /// UTC time in "yyyy-MM-dd HH:mm:ss" form. An existing row keeps its Created value and has
        /// every other listed field overwritten from the device.
        /// </summary>
        private static void SaveDevice(SNMPDevice device)
        {
            using (var DevEntity = new DeviceEntityModel())
            {
                var dbDevice = DevEntity.Devices.Where(d => d.Serial == device.Serial).FirstOrDefault();
                if (dbDevice == null)
                {
                    dbDevice = new Device() { Serial = device.Serial, Created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") };
                    DevEntity.Devices.Add(dbDevice);
                }
                dbDevice.Serial = device.Serial;
                dbDevice.Manufacturer = device.Brand;
                dbDevice.ManufacturerFull = device.Manufacturer;
                dbDevice.Model = device.Model;
                dbDevice.Group = device.Group;
                dbDevice.IP = device.ip;
                dbDevice.Location = device.Location;
                dbDevice.ProtocolVersion = (int)device.Version;
                dbDevice.Approved = device.Approved ? 1 : 0;
                dbDevice.Description = device.Description;
                DevEntity.SaveChanges();
            }
        }


        /// <summary>
        /// Returns true only for a new serial. Known serial, same IP: nothing changes and it
        /// returns false. Known serial, IP A stored and IP B passed: the stored device's IP becomes
        /// B and is saved, the passed object is dropped, and it returns false. A new serial is
        /// approved immediately, unlike AddFoundDevice.
        /// </summary>
        public static bool AddDevice(SNMPDevice device)
        {
            if (Devices.ContainsKey(device.Serial))
            {
                if (device.ip == Devices[device.Serial]?.ip)
                    return false;
            }
            if (Devices.ContainsKey(device.Serial) && device.ip != Devices[device.Serial].ip)
            {
                Devices[device.Serial].ip = device.ip;
                SaveDevice(Devices[device.Serial]);
                return false;
            }


            // The test process starts before the device is inserted, and the TryAdd result is not
            // checked.
            device.StartTestProcess();
            device.Approved = true;
            Devices.TryAdd(device.Serial, device);
            SaveDevice(device);
            return true;
        }

        /// <summary>
        /// A printer found by a scan joins the set unapproved; a known serial changes nothing.
        /// </summary>
        public static bool AddFoundDevice(SNMPDevice device)
        {
            // TryAdd checks and inserts in one step, so a known serial returns before the test
            // process starts or anything is saved. The device keeps whatever Approved value it
            // arrived with.
            if (!Devices.TryAdd(device.Serial, device))
                return false;
            device.StartTestProcess();
            SaveDevice(device);
            return true;
        }

        /// <summary>
        /// An unknown serial returns false. A device set to false stays listed until
        /// ClearNonApprovedDevices removes it from memory and the database.
        /// </summary>
        public static bool SetDeviceApproval(string serial, bool approval)
        {
            if (!Devices.ContainsKey(serial))
                return false;

            Devices[serial].Approved = approval;
            SaveDevice(Devices[serial]);
            return true;
        }

        /// <summary>
        /// A null argument leaves that field unchanged, while an empty string overwrites it. The
        /// device is saved even when both arguments are null.
        /// </summary>
        public static bool EditDevice(string serial, string location, string group)
        {
            if (!Devices.ContainsKey(serial))
                return false;
            var device = Devices[serial];
            if (location != null)
                device.Location = location;
            if (group != null)
                device.Group = group;
            SaveDevice(device);
            return true;
        }

        public static void UpdateDeviceGroupParams()
        {
            foreach (string serial in Devices.Keys.ToArray())
            {
                SNMPDevice device = Devices[serial];
                // The value does not change. The statement only has an effect through whatever the
                // Group property's setter does on assignment.
                device.Group = device.Group;
            }
        }

        #endregion


        #region Data Upload


        /// <summary>
        /// The signature covers the temporary key followed by the "devices" array's JSON text. It
        /// is computed before "statistics", "key", "sign", "ip" and "date" are added, so those
        /// fields are not signed. "date" is local time.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject GetUploadJson()
        {
            var result = GetUploadDevices();
            result.Add(new Newtonsoft.Json.Linq.JProperty("SymbCode", "OK"));
            var tempKey = License.License.GetTempKey();
            string devices_data = result["devices"].ToString();
            // Carriage returns are stripped, so the signed text has "\n" line breaks only,
            // whatever newline the serializer emits.
            devices_data = devices_data.Replace("\r", "");
            var signature = Sign.GetSign(tempKey + devices_data);
            result.Add("statistics", GetSlotStatistics());
            result.Add("key", tempKey);
            result.Add("sign", signature);
            result.Add("ip", Newtonsoft.Json.Linq.JArray.FromObject(ServerConfig.GetAddressList()));
            result.Add("date", DateTime.Now);
            return result;

        }

        /// <summary>
        /// Returns false before InitData. True means only that the JSON was passed to the upload
        /// helper, not that the upload succeeded.
        /// </summary>
        public static bool UploadData()
        {
            if (dataUpload == null)
                return false;
            dataUpload.UploadData(GetUploadJson().ToString());
            return true;
        }

        /// <summary>
        /// Reads the statistics rows recorded since the last successful upload, or all rows if
        /// there has been no such upload. A null result returns null, which GetUploadJson stores as
        /// "statistics": null. Rows are grouped by serial and then by prop_name. Serials missing
        /// from the dictionary are skipped, and unapproved devices are not filtered out.
        /// </summary>
        public static Newtonsoft.Json.Linq.JToken GetSlotStatistics()
        {
            DBGeneral gdb = new DBGeneral();
            DBDevice devdb = new DBDevice();
            DataTableEx lastUpload = gdb.GetLastSuccessfulUpload();
            DataTableEx res = null;
            if (lastUpload != null)
            {
                // Only the first row of the last-upload table is read for its date.
                DateTime lastSuccess = Convert.ToDateTime(lastUpload.Rows[0]["date"]);
                res = devdb.GetStatisticsParamBetween(null, lastSuccess, DateTime.Now);
            }
            else
                res = devdb.GetStatisticsALLParam(null);
            if (res == null)
                return null;

            // Example: rows (S1, toners), (S1, pages) and (S2, pages) give two groups, S1 with two
            // rows and S2 with one.
            var resDevices =
            from r in res.Rows.Cast<DataRow>()
            group r by r["serial"].ToString() into d
            select new { Serial = d.Key, Values = d.ToList() };

            Newtonsoft.Json.Linq.JArray deviceStatistics = new Newtonsoft.Json.Linq.JArray();
            foreach (var deviceValue in resDevices)
            {
                Newtonsoft.Json.Linq.JObject deviceObject = new Newtonsoft.Json.Linq.JObject();
                SNMPDevice device = null;
                // A serial with statistics rows but no device in memory adds nothing to the array.
                if (Devices.ContainsKey(deviceValue.Serial))
                {
                    device = Devices[deviceValue.Serial];
                    Newtonsoft.Json.Linq.JArray paramArray = new Newtonsoft.Json.Linq.JArray();
                    deviceObject.Add("serial", device.Serial);
                    deviceObject.Add("group", device.Group);
                    deviceObject.Add("params", paramArray);
                    var resParams =
                        from dp in deviceValue.Values
                        group dp by dp["prop_name"].ToString() into t
                        select new { PropName = t.Key, Values = t.ToList() };



                    foreach (var param in resParams)
                    {
                        // The parameter's configuration is looked up by the device's brand,
                        // falling back to "default" when Brand is null. Parameters with no
                        // configuration are left out of the output.
                        var configParam = SNMPConfigControl.GetConfigParam(param.PropName, device.Brand ?? "default");
                        if (configParam != null)
                        {
                            Newtonsoft.Json.Linq.JObject paramObject = new Newtonsoft.Json.Linq.JObject();

                            paramObject.Add("name", param.PropName);
                            var configGrout = configParam.GetGroup(device.Group);
                            paramObject.Add("group", Newtonsoft.Json.Linq.JObject.FromObject(configGrout));

                            if (param.PropName == "toners")
                            {
                                ConfigTableColumn configColumn = null;
                                if (configParam != null && configParam.IsTable)
                                {
                                    configColumn = configParam.GetColumn("SupplyLevel");
                                }
                                // Toner rows are kept only when their oid contains the oid of the
                                // configuration's SupplyLevel column. They are ordered newest
                                // first by comparing the created text as strings.
                                var valuesStat = from value in param.Values.Where(dr => dr["oid"].ToString().Contains(configColumn.oid)).OrderByDescending(dr => dr["created"].ToString()).ToList()
                                                 select new
                                                 {
                                                     index = value["index"].ToString(),
                                                     created = value["created"].ToString(),
                                                     description = value["description"].ToString(),
                                                     value = (value["value"].ToString()),
                                                     raw_value = (value["raw_value"].ToString())
                                                 };
                                paramObject.Add("values_stat", Newtonsoft.Json.Linq.JArray.FromObject(valuesStat));
                            }
                            else
                            {
                                // Other parameters keep only created and value, also ordered
                                // newest first by the created string.
                                var valuesStat = from value in param.Values.OrderByDescending(dr => dr["created"].ToString()).ToList()
                                                 select new
                                                 {
                                                     created = value["created"].ToString(),
                                                     value = (value["value"].ToString())
                                                 };
                                paramObject.Add("values_stat", Newtonsoft.Json.Linq.JArray.FromObject(valuesStat));
                            }
                            paramArray.Add(paramObject);
                        }
                    }
                    deviceStatistics.Add(deviceObject);
                }

            }
            return deviceStatistics;
        }
        #endregion


        /// <summary>
        /// Iterates over a snapshot of the keys and passes the same flag to every device's
        /// SetParamsWatch.
        /// </summary>
        public static void SetDevicesActivity(bool Active)
        {


            foreach (string serial in Devices.Keys.ToArray())
            {
                SNMPDevice device = Devices[serial];
                device.SetParamsWatch(Active);

            }
        }
    }
}
