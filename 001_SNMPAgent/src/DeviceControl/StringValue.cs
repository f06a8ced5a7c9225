/*
 * Handles a parameter that holds a single string. It reads the value from the device, decodes it,
 * maps it through the configured aliases and passes it to ProcessScalarParam. The result goes to
 * ParamCacheContol both as one cached value and as a statistics row. The previous value is loaded
 * from stored statistics at start, and also on the watchdog's daily timer when statistics are on.
 */
using Lextm.SharpSnmpLib;
using SNMPAgent.Configuration;
using SNMPAgent.SNMP;
using System;

namespace SNMPAgent.DeviceControl
{
    public class StringValue : IParam<string>
    {
        /// <summary>
        /// RawValue is the decoded text before aliases. pRawValue holds the newest one until
        /// PostProcess copies it over, so RawValue changes only when PostProcess runs after
        /// ProcessParam.
        /// </summary>
        string RawValue;
        string pRawValue;
        public StringValue(SNMPDevice device, ConfigParam configParam, ValueFunction valueFunction):
            base(device, configParam, valueFunction)
        {
            WatchDog?.SetPrevParamDelegate(() => { CheckForPrevParam(); });
        }
        public StringValue(SNMPDevice device, ConfigParam configParam): this(device, configParam, null)
        {
        }       

        protected override void SaveValue()
        {
            ParamCacheContol.SetValue(new DeviceValue()
            {
                Serial = device.Serial,
                PropName = configParam.Name,
                Value = Value,
                RawValue = RawValue,
                OID = configParam.OID
            });
        }

        protected override void SaveStatistics()
        {
            var OID = configParam.OID;
            SaveParamStatistics("", OID, "", -1, Value, RawValue);
        }

        protected override void InitParam()
        {
            // When nothing is cached, Value stays null, and CheckParam is then called right away
            // below.
            Value = ParamCacheContol.GetParam(device.Serial, configParam.Name, out RawValue);
            CheckForPrevParam();
            if (configParam.Statistics)
                WatchDog.SetPrevValueTimer();
            if (Value == null)
                CheckParam();
        }

        protected override void CheckForPrevParam()
        {
            var statement = new DBDevice();
            var tbl = statement.GetStatisticsParam(device.Serial, configParam.Name, DateTime.Now);

            // With no row, or with a null value, PrevValue keeps whatever it held before.
            if (tbl == null || tbl.Rows.Count == 0 || tbl.Rows[0]["value"] == DBNull.Value)
                return;
            PrevValue = tbl.Rows[0]["value"].ToString();
        }

        protected override string ProcessParam()
        {
            var inData = device.GetDeviceParam(configParam);
            var decoded = DecodeParam(inData, out _);
            pRawValue = decoded;
            decoded = configParam.GetAliasesValue(decoded);
            // TableParam makes the same call with 0, and TonersTable with the supply's maximum
            // capacity, in place of 100.
            return ProcessScalarParam(decoded, 100, true);            
        }

        protected override bool CompareParams(string oldParam, string newParam)
        {
            return oldParam == newParam;
        }

        protected override string PostProcess(string processedParam)
        {
            RawValue = pRawValue;
            return processedParam;
        }

        protected override void Trigger()
        {
            RunTriggers(Value, null);
        }
    }
}
