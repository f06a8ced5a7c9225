/*
 * Specializes TableParam for a printer supplies table. Watchable columns are turned into a
 * SuppliesPercentValue measured against SuppliesMaxCapacity, triggers on SupplyLevel use that
 * percentage, and each cell's description is the row's SuppliesDescription. Before rows are saved,
 * each toner row of the new table is compared with the previous table, and a detected replacement
 * is written through DBDevice.WriteReplacement.
 */
using Lextm.SharpSnmpLib;
using SNMPAgent.Configuration;
using SNMPAgent.SNMP;
using System;
using System.Linq;
using AppServerBase.Utils;
using System.Data;

namespace SNMPAgent.DeviceControl
{
    public class TonersTable : TableParam
    {
        public TonersTable(SNMPDevice device, ConfigParam configParam, ValueFunction valueFunction)
                                                                        : base(device, configParam, valueFunction)
        {
        }
        protected override DataTableEx PostProcess(DataTableEx processedParam)
        {
            // Compares the table in Value with the new one before FormSavingParams builds the rows
            // to save.
            ProcessToners(Value, processedParam);           
            FormSavingParams(processedParam);
            return processedParam;
        }
        protected override string GetDescription(DataRow dr)
        {
            return dr["SuppliesDescription"].ToString();
        }
        public void SaveReplacement(string name, int slot)
        {
            var devStatement = new DBDevice();
            devStatement.WriteReplacement(device.Serial, name, slot);
        }
        protected override void ProcessTable(DataTable table)
        {
            if (table == null)
                return;
            var watchableColumns = configParam.GetWatchableColumns();
            if (watchableColumns == null || watchableColumns.Count == 0)
                return;            
            foreach (DataRow dr in table.Rows)
            {                
                foreach (DataColumn column in table.Columns)
                {                   
                    if (watchableColumns.Contains(column.ColumnName))
                    {
                        // An empty SuppliesMaxCapacity gives 0, and a non-numeric one makes
                        // Convert.ToInt32 throw FormatException. The table must have both this
                        // column and SuppliesPercentValue, or the DataRow indexer throws. With
                        // several watchable columns, the last one processed sets the percentage.
                        var maxCap = 0;
                        var val = dr["SuppliesMaxCapacity"].ToString();
                        if (val != "")
                            maxCap = Convert.ToInt32(val);
                        dr["SuppliesPercentValue"] = ProcessScalarParam(dr[column].ToString(), maxCap, true);
                    }
                }
            }          
        }
        protected override void RunTableTrigger(DataRow dr, string ColumnName)
        {
            var value = dr[ColumnName].ToString();
            if (ColumnName == "SupplyLevel")
            {
                value = dr["SuppliesPercentValue"].ToString();
                var maxLevel = dr["SuppliesMaxCapacity"].ToString();
                // The predicate is true for a negative level, or for a negative maximum when it
                // parses. A maximum of "-2" gives true for any level, while an empty maximum
                // leaves only the level test.
                RunTriggers(value, (vl) =>
                {
                    if (!(double.TryParse(maxLevel, out var d)))
                        return vl < 0;
                    return (vl < 0) || (d < 0);
                });
                return;
            }            
            RunTriggers(value, null);
        }
        protected void ProcessToners(DataTable oldTable, DataTable newTable)
        {
            // Without a previous table, as on the first reading, no replacement is recorded.
            if (oldTable==null || newTable==null)
                return;
            for (int i =0; i < newTable.Rows.Count; i++)
            {
                var dr = newTable.Rows[i];
                if (dr["SuppliesType"].ToString() != "toner")
                    continue;
                var oldDR = oldTable.Rows.Cast<DataRow>().Where(oldDr =>
                                                   oldDr["ColorantIndex"].ToString()
                                                  == dr["ColorantIndex"].ToString()).FirstOrDefault();
                string desc = dr["SuppliesDescription"].ToString();
                if (string.IsNullOrEmpty(desc))
                    desc = string.Format("{0}",i);
                // A toner with no previous row of the same ColorantIndex counts as newly fitted.
                // The slot recorded is the 0-based row position, not the 1-based index that
                // FormSavingParams uses.
                if (oldDR == null)
                {
                    SaveReplacement(desc, i);
                    continue;
                }

                if (!int.TryParse(dr["SupplyLevel"].ToString(), out var newVal))
                    newVal = 0;
                if (!int.TryParse(oldDR["SupplyLevel"].ToString(), out var oldVal))
                    oldVal = 0;
                // A level that fails to parse becomes 0, and a negative level on either side skips
                // the row. Only a rise counts: a level of 12 followed by 95 records a replacement,
                // while 95 followed by 94 does not.
                if (newVal < 0 || oldVal < 0)
                    continue;
                if (oldVal < newVal)
                    SaveReplacement(desc, i);
            }
        }        
    }
}
