/*
 * Keeps SNMP device records, current parameter values, time-stamped statistics and replacement
 * entries in an SQLite database through one SQLiteAPI instance, which the constructor opens and
 * every method shares. Write methods pass named SQLiteParam values to InsertQueryParams2. Read
 * methods use Query2Params, or QueryParams with a new DataTableEx, and return null instead of an
 * empty table when nothing matches. Callers therefore check for null rather than for zero rows.
 * SaveDeviceToDB and SaveDeviceParam each run a read or delete before their write, so they issue
 * two statements per call.
 */
using System;
using System.Data;
using PeterKottas.DotNetCore.WindowsService.Interfaces;
using SNMPAgent;
using AppServerBase.Utils;
using Newtonsoft.Json;

namespace SNMPAgent.DeviceControl
{
    class DBDevice
    {
        #region Constants
        /// <summary>
        /// The name values is wrapped in backticks because VALUES is an SQL keyword, and the SQL
        /// text for that table repeats the quoting.
        /// </summary>
        const string TB_VALUES = "`values`";
        const string TB_STATISTICS = "value_statistics";
        const string TB_DEVICES = "devices";
        const string TB_REPLACEMENTS = "replacements";


        #endregion
        /// <summary>
        /// One connection per instance, opened in the constructor and released by Close, which the
        /// null-conditional makes a no-op if the field is null.
        /// </summary>
        SQLiteAPI sqlite = new SQLiteAPI();
        public DBDevice()
        {
            sqlite.Open();
        }

        public void Close()
        {
            sqlite?.Close();
        }
        ~DBDevice()
        {
        }

        /// <summary>
        /// Works as an upsert keyed on serial: an existing serial gets an UPDATE of all other
        /// columns, otherwise a new row is inserted.
        /// </summary>
        public void SaveDeviceToDB(string serial, string brand, string manufacturer, string model, string group,
            string ip, string location, string classes, int protocol, bool approved, string description) {
            // The brand argument goes into the manufacturer column and the manufacturer argument
            // into manufacturer_full; group is backticked because GROUP is an SQL keyword.
            string sql = $"INSERT INTO {TB_DEVICES} (serial, manufacturer, manufacturer_full,model, `group`, ip, location, class, approved, protocol_version,description) VALUES (@serial, @brand, @manufacturer, @model, @group, @ip, @location, @classes, @approved, @protocol,@description)";
            // GetDevice returns null rather than an empty table, so the null-conditionals make the
            // comparison false and keep the INSERT. For example, an unknown serial gives null,
            // then null > 0 is false, so a row is inserted.
            if (GetDevice(serial)?.Rows?.Count>0)
            {
                sql = $"UPDATE {TB_DEVICES} SET manufacturer = @brand, manufacturer_full = @manufacturer,model = @model, `group` = @group, ip = @ip, location = @location, class = @classes, approved = @approved, protocol_version = @protocol, description = @description WHERE serial = @serial";
            }
            var parserial = new SQLiteParam("serial", serial);
            var parBrand = new SQLiteParam("brand", brand);
            var parManufacturer = new SQLiteParam("manufacturer", manufacturer);
            var parModel = new SQLiteParam("model", model);
            var parGroup = new SQLiteParam("group", group);
            var parip = new SQLiteParam("ip", ip);
            var parloc = new SQLiteParam("location", location);
            var parclass = new SQLiteParam("classes", classes);
            // The flag is stored as the integer 0 or 1, which DeleteUnapprovedDevices compares
            // against 1.
            var parapr = new SQLiteParam("approved", Convert.ToInt32(approved));
            var parpr = new SQLiteParam("protocol", protocol);
            var pardescr = new SQLiteParam("description", description);

            sqlite.InsertQueryParams2(sql, parserial, parBrand, parManufacturer, parModel, parGroup, parip, parloc, parclass, parapr, parpr, pardescr);

        }
        // записать или обновить параметр устройства
        public void SaveDeviceParam(string serial, string propName, string oid, string value,string rawValue)
        {
            // Removing the old row first keeps at most one row per serial and prop_name pair in
            // values. Nulls become empty strings here only, because a NULL operand in = never
            // matches.
            sqlite.InsertQueryParams2($"DELETE FROM `values` WHERE serial = @serial AND prop_name = @prop_name", new SQLiteParam("serial", serial ?? ""), new SQLiteParam("prop_name", propName ?? ""));

            // The insert uses the original arguments, without the empty-string substitution done
            // for the delete.
            string sql = $"INSERT INTO {TB_VALUES} (serial,prop_name,value,oid) VALUES (@serial,@prop_name,@value,@oid)";
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);
            var parval = new SQLiteParam("value", value);
            var paroid = new SQLiteParam("oid", oid);
            

			sqlite.InsertQueryParams2(sql, parname,parserial,parval,paroid);           
        }
        /// <summary>
        /// Записать статистику
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        /// <param name="description"></param>
        /// <param name="index">Индекс элемента при обходе таблицы</param>
        public void SaveDeviceParamStatistics(string serial, string propName, string oid, string value, string rawValue, string description = "", int index = -1)
        {
            // Each call appends a new row, so statistics build up a history. The created column
            // that the readers filter and sort on is not set by this statement.
            string sql = $"INSERT INTO {TB_STATISTICS} (serial,prop_name,value,oid,description, `index`, raw_value) VALUES (@serial,@prop_name,@value,@oid,@descr,@index,@rawValue)";
            // индекс ожидается начиная с 0. В базе храним начиная с 1
            if (index >= 0) index++;
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);
            var parval = new SQLiteParam("value", value);
            var parrawValue = new SQLiteParam("rawValue", rawValue);
            var paroid = new SQLiteParam("oid", oid);
            var parindex = new SQLiteParam("index", index);
            var pardescr = new SQLiteParam("descr", description);
            
            sqlite.InsertQueryParams2(sql, parname, parserial, parval,paroid, parindex, pardescr,parrawValue);
        }
        /// <summary>
        /// Прочитать параметр устройства
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public string GetParam(string serial, string propName, string oid=null )
        {
            // Lookup is by prop_name and serial only.
            string sql = $"SELECT value FROM {TB_VALUES} WHERE prop_name = @prop_name AND serial = @serial";
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);
            DataTable dt = sqlite.Query2Params(sql, parname, parserial);
            if (dt.Rows.Count == 0) return null;
            // Returns the first matching value as text, or null when the parameter was never
            // saved.
            return dt.Rows[0]["value"].ToString();
        }

        /// <summary>
        /// Прочитать все статистические данные
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="propName"></param>
        /// <param name="date"></param>
        public DataTableEx GetStatisticsParam(string serial, string propName, DateTime date)
        {
            // date() compares calendar days, so rows from the day of the date argument are
            // excluded and only earlier days come back, newest first.
            string sql = $"SELECT * FROM value_statistics WHERE prop_name = @prop_name AND serial = @serial AND date(created) < date(@date) ORDER BY created DESC";
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);
            var parDate = new SQLiteParam("date", date);
            // A new DataTableEx is supplied to be filled, which lets the result be returned as
            // DataTableEx.
            DataTable dt = sqlite.QueryParams(sql,new DataTableEx(), parname, parserial, parDate);
            if (dt.Rows.Count == 0)  return null;
            return dt as DataTableEx;
        }

        /// <summary>
        /// Прочитать статистику за сегодня
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="propName"></param>
        public DataTableEx GetStatisticsParamToday(string serial, string propName)
        {
            // CURRENT_DATE in SQLite is the UTC date, so "today" follows UTC. Rows come back
            // oldest first here, unlike the other statistics readers.
            string sql = $"SELECT * FROM value_statistics WHERE prop_name = @prop_name AND serial = @serial AND date(created) = CURRENT_DATE ORDER BY created asc";
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);            
            DataTable dt = sqlite.QueryParams(sql, new DataTableEx(), parname, parserial);
            if (dt.Rows.Count == 0) return null;
            return dt as DataTableEx;
        }

        /// <summary>
        /// Прочитать статистические данные между датами
        /// </summary>
        /// <param name="propName"></param>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        public DataTableEx GetStatisticsParamBetween(string propName, DateTime date1, DateTime date2)
        {
            // BETWEEN includes both ends. Unlike the other readers, this one is not limited to one
            // serial.
            string sql = $"SELECT * FROM value_statistics WHERE prop_name = @prop_name AND created BETWEEN @date1 and @date2 ORDER BY created DESC";
            // An empty or null propName drops the property filter and returns all statistics in
            // the range. The prop_name parameter is still passed in that case.
            if (string.IsNullOrEmpty(propName)) sql = $"SELECT * FROM value_statistics WHERE created BETWEEN @date1 and @date2 ORDER BY created DESC";
            var parname = new SQLiteParam("prop_name", propName);
            var parDate1 = new SQLiteParam("date1", date1);
            var parDate2 = new SQLiteParam("date2", date2);
            DataTable dt = sqlite.QueryParams(sql, new DataTableEx(), parname, parDate1, parDate2);
            if (dt.Rows.Count == 0) return null;
            return dt as DataTableEx;
        }
        /// <summary>
        /// Прочитать все считанные значения
        /// </summary>
        /// <param name="propName"></param>
        /// <returns></returns>
        public DataTableEx GetStatisticsALLParam(string propName)
        {
            string sql = $"SELECT * FROM value_statistics WHERE prop_name = @prop_name ORDER BY created DESC";
            // As in the range query, an empty or null propName returns every statistics row,
            // newest first.
            if (string.IsNullOrEmpty(propName)) sql = $"SELECT * FROM value_statistics ORDER BY created DESC";
            var parname = new SQLiteParam("prop_name", propName);
            DataTable dt = sqlite.QueryParams(sql, new DataTableEx() ,parname);
            if (dt.Rows.Count == 0) return null;
            return dt as DataTableEx;
        }
        /// <summary>
        /// Прочитать все параметры из таблицы, например temperatureValueTable
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="oid"></param>
        /// <param name="propName"></param>
        /// <returns></returns>
        public DataTable GetTableParams(string serial, string oid, string propName)
        {
            // Lookup is by prop_name and serial, with a LIKE match on oid.
            string sql = $"SELECT * FROM `values` WHERE prop_name = @prop_name AND serial = @serial AND oid like @oid";
            var parname = new SQLiteParam("prop_name", propName);
            var parserial = new SQLiteParam("serial", serial);
            // Appending % turns the oid into a prefix match, so one table OID returns the rows of
            // all its indexed entries.
            var paroid = new SQLiteParam("oid", oid+"%");
            DataTable dt = sqlite.Query2Params(sql, parname, parserial, paroid);
            if (dt.Rows.Count == 0) return null;
            return dt ;
        }
        /// <summary>
        /// Прочитать список всех устройств в базе
        /// </summary>
        public DataTable GetDeviceList()
        {
            string sql = $"SELECT * FROM devices";
            // The device list has no filter, and an empty table gives null.
            DataTable dt = sqlite.Query2Params(sql);
            if (dt.Rows.Count == 0) return null;
            return dt;
        }
        public DataTable GetDevice(string serial)
        {
            string sql = $"SELECT * FROM devices WHERE serial = @serial";
            // A null serial is searched as an empty string. SaveDeviceToDB relies on the null
            // result here to choose between insert and update.
            DataTable dt = sqlite.Query2Params(sql, new SQLiteParam("serial", serial ?? ""));
            if (dt.Rows.Count == 0) return null;
            return dt;
        }
        /// <summary>
        /// Удаление тех устройст, которые не подтвержден
        /// </summary>
        public void DeleteUnapprovedDevices()
        {
            // Removes every device whose approved value is not 1. A NULL approved value is kept,
            // because comparing NULL with <> yields no match.
            string sql = $"DELETE FROM devices WHERE APPROVED <> 1";
            sqlite.InsertQueryParams2(sql);
        }
        public void WriteReplacement(string serial, string name, int slot)
        {
            // Always inserts, so repeated replacements in the same slot are kept as separate rows.
            string sql = $"INSERT INTO replacements (serial,name,slot) VALUES (@serial,@name,@slot)";
            var parname = new SQLiteParam("name", name);
            var parserial = new SQLiteParam("serial", serial);
            var parval = new SQLiteParam("slot", slot);
           

            sqlite.InsertQueryParams2(sql, parname,parserial,parval);
        }

        public DataTableEx GetReplacements(string serial)
        {
            // Rows are ordered by the date column, newest first. WriteReplacement does not set
            // that column.
            string sql = $"SELECT * FROM replacements WHERE serial = @serial ORDER BY date DESC";
            // A null serial is searched as an empty string, and a serial with no replacements
            // gives null.
            DataTable dt = sqlite.QueryParams(sql , new DataTableEx(), new SQLiteParam("serial", serial ?? ""));
            if (dt.Rows.Count == 0) return null;
            return dt as DataTableEx;
        }

    }
}
