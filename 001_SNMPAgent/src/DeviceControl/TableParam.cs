/*
 * Handles a parameter that is an SNMP table. ProcessParam fetches the table, decodes each cell,
 * groups the cells into columns by the configured column OIDs and scales the watchable columns.
 * PostProcess then turns every non-empty cell into a statistics row, keeping the decoded text as
 * its raw value. Those rows feed both the current-value cache and the statistics queue. At start,
 * the table is rebuilt from cached values, and TonersTable overrides the virtual steps.
 */
using AppServerBase.Utils;
using Lextm.SharpSnmpLib;
using SNMPAgent.Configuration;
using SNMPAgent.SNMP;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SNMPAgent.DeviceControl
{
    public class TableParam : IParam<DataTableEx>
    {
        protected List<DeviceStatisticsValue> paramsForSaving;
        protected List<SNMPValue> rawValues;

        public TableParam(SNMPDevice device, ConfigParam configParam, ValueFunction valueFunction):
            base(device, configParam, valueFunction)
        {
        }
        public TableParam(SNMPDevice device, ConfigParam configParam): this(device, configParam, null)
        {
        }

        protected override DataTableEx ProcessParam()
        {           
            var values = device.GetDeviceTable(configParam);
            if (values == null)
                return null;
            // Each cell keeps its OID and decoded text; this list lives only until
            // FormSavingParams reads raw values from it and clears it.
            rawValues = values.Select(o => new SNMPValue(o.Id.ToString(), DecodeParam(o.Data, out _),"")).ToList();            
            var table = GetTable(rawValues);
            ProcessTable(table);
            return table;
        }

        protected override bool CompareParams(DataTableEx oldParam, DataTableEx newParam)
        {
            // With no earlier table, the new one always counts as different.
            if (oldParam == null)
                return false;
            return oldParam.CompareTo(newParam);
        }

        protected override DataTableEx PostProcess(DataTableEx processedParam)
        {
            FormSavingParams(processedParam);            
            return processedParam;
        }

        protected virtual void RunTableTrigger(DataRow dr, string columnName)
        {
            RunTriggers(dr[columnName].ToString(), null);
        }
        protected virtual void FormSavingParams(DataTableEx processedParam)
        {
            var watchableColumns = configParam.GetWatchableColumns();
            paramsForSaving = new List<DeviceStatisticsValue>();
            for (int i = 0; i < processedParam.Rows.Count; i++)
            {
                var dr = processedParam.Rows[i];
                var index = i + 1;
                foreach (var dc in processedParam.Columns)
                {
                    var columnName = ((DataColumn)dc).ColumnName;
                    if (dr[columnName] != null && dr[columnName] != DBNull.Value)
                    {
                        string description = "";
                        var value = dr[columnName].ToString();
                        // Row positions are 1-based, so the third row of a column with OID C gets
                        // C.1.3. GetRawValue finds a raw value only when a device OID equals this
                        // exactly.
                        var OID = configParam.GetColumn(columnName).oid + string.Format(".1.{0}", index);
                        // Only watchable columns fire triggers and get a description from
                        // GetDescription, which is empty here.
                        if (watchableColumns != null && watchableColumns.Contains(columnName))
                        {
                            RunTableTrigger(dr, columnName);
                            description = GetDescription(dr);
                        }
                        // Cells of columns configured with an empty OID are neither cached nor
                        // saved as statistics.
                        if (configParam.GetColumn(columnName)?.oid != "") 
                        paramsForSaving.Add(new DeviceStatisticsValue()                       
                        {
                            Serial = device.Serial,
                            Index = index,
                            Created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                            PropName = configParam.Name,
                            Description = description,
                            OID = OID,
                            Value = value,
                            RawValue = GetRawValue(OID)
                        });
                    }
                }
            }  
            // After this, GetRawValue returns an empty string until ProcessParam fills the list
            // again.
            rawValues = null;
        }

        protected virtual string GetDescription(DataRow dr)
        {
            return "";
        }

        protected virtual string GetRawValue(string OID)
        {
            if (rawValues == null)
                return "";
            return rawValues.Where(vl => vl.OID == OID).Select(vl => vl.Value)?.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// paramsForSaving is built only by FormSavingParams, so SaveValue and SaveStatistics need
        /// PostProcess to have run. Each cell becomes its own cache entry, keyed by the cell's OID.
        /// </summary>
        protected override void SaveValue()
        {
            foreach (var par in paramsForSaving)
            {
                ParamCacheContol.SetValue(new DeviceValue()
                {
                    Serial = par.Serial,
                    PropName = configParam.Name,
                    OID = par.OID,
                    Value = par.Value,
                    RawValue = par.RawValue,
                    Changed = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }

        protected override void SaveStatistics()
        {
            foreach (var par in paramsForSaving)
            {
                ParamCacheContol.SetStatisticsValue(par);
            }
        }

        protected override void InitParam()
        {
            // Cached entries are found by a substring match on the table's OID, then regrouped
            // into rows just as a fresh reading would be.
            var values = ParamCacheContol.GetParams(device.Serial, configParam.Name, configParam.OID);
            if (values.Count != 0)
                Value = GetTable(values);
            ProcessTable(Value);
            // An empty cache leaves Value null, and CheckParam is then called right away.
            if (Value == null)
                CheckParam();
        }

        protected virtual void ProcessTable(DataTable table)
        {
            if (table == null)
                return;
            var watchableColumns = configParam.GetWatchableColumns();
            if (watchableColumns == null || watchableColumns.Count == 0)
                return;
            foreach (DataRow dr in table.Rows)
            {
                foreach (DataColumn column  in table.Columns)
                {
                    if (watchableColumns.Contains(column.ColumnName))
                    {
                        // Each watchable cell is replaced by its ProcessScalarParam result, with 0
                        // as the second argument; other cells are left untouched.
                        dr[column] = ProcessScalarParam(dr[column].ToString(), 0, true);
                    }
                }
            }            
        }
        protected DataTableEx GetTable(List<SNMPValue> values)
        {
            var table = new DataTableEx();
            var dict = new Dictionary<string, List<SNMPValue>>();
            // Every configured column becomes a string column, even one with no values or an empty
            // OID; such cells stay DBNull.
            foreach (var column in configParam.Columns)
            {
                table.Columns.Add(column.name, System.Type.GetType("System.String"));
                var cl = GetVariables(column.oid, values);
                // If two configured columns with the same OID both find values, Dictionary.Add
                // throws ArgumentException.
                if (cl.Count > 0)
                    dict.Add(column.oid, cl);
            }
            if (dict.Keys.Count == 0) return table;
            // The row count comes from the first column list in dict, and other columns fill as
            // many rows as they have values. With 3 and 5 values, there are 3 rows, and the last
            // two values of the second column are dropped.
            int rowsCount = dict.Values.ElementAt(0).Count;
            for (int i = 0; i < rowsCount; i++)
            {                
                var row = table.NewRow();
                foreach (var column in table.Columns)
                {
                    var cnfCol = configParam.GetColumn(((DataColumn)column).ColumnName);
                    if (cnfCol.oid == "") continue;
                    List<SNMPValue> curcol = null;
                    if (dict.ContainsKey(cnfCol.oid))
                        curcol = dict[cnfCol.oid];
                    if (curcol == null || curcol.Count == 0 || curcol.Count <= i)
                        continue;
                    var vl = curcol[i];
                    // The i-th value in sorted OID order becomes row i, after the column's aliases
                    // are applied.
                    row[((DataColumn)column).ColumnName] = cnfCol.GetAliasesValue(vl.Value);
                }
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Keeps every value whose OID contains the given OID anywhere in its text.
        /// </summary>
        protected List<SNMPValue> GetVariables(string OID, IEnumerable<SNMPValue> varList)
        {            
            // The OIDs are sorted arc by arc as numbers, so index 2 sorts before index 10.
            return varList.Where(vr => vr.OID.Contains(OID)).OrderBy(vr => string.Concat(vr.OID.Split('.').Select(arc => arc.PadLeft(10, '0')))).ToList();
        }
    }
}
