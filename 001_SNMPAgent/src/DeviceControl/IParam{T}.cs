/*
 * Holds one monitored device parameter of type T and refreshes it on a timer. When the
 * configuration gives an OID, the constructor picks the settings group for the device's group,
 * builds a ParamWatchDog from that group's log period and units, registers CheckParam as its
 * callback and calls InitParam; with a null configuration or an empty OID none of this happens and
 * WatchDog stays null. Each check reads a fresh value with ProcessParam, and only a non-null value
 * that CompareParams reports as different is post-processed, stored, saved, optionally recorded as
 * statistics and passed to Trigger. Subclasses decode raw SNMP data with DecodeParam and
 * ProcessScalarParam and can raise warning and error callbacks through RunTriggers.
 */
using Lextm.SharpSnmpLib;
using SNMPAgent.Configuration;
using SNMPAgent.SNMP;
using System;
using System.Text;

namespace SNMPAgent.DeviceControl
{
    public abstract class IParam<T> : IParam
    {
        /// <summary>
        /// Turns a raw reading into the stored text, with maxValue defaulting to 100. The warning
        /// and error callbacks share this shape, and RunTriggers calls them with the default
        /// maxValue.
        /// </summary>
        public delegate string ValueFunction(object sender, string value, int maxValue = 100);

        protected ConfigParam configParam;
        protected SNMPDevice device;
        protected ConfigGroup configGroup;
        protected ValueFunction valueFunction;
        /// <summary>
        /// This class never assigns these two, so RunTriggers invokes them only when a subclass
        /// does.
        /// </summary>
        protected ValueFunction WarningAmmountReached;
        protected ValueFunction ErrorAmmountReached;
        private bool _Active;

        /// <summary>
        /// Starts as default(T), so the first CheckParam compares the first reading against that
        /// default.
        /// </summary>
        public T Value { set; get; }
        public T PrevValue { set; get; }
        /// <summary>
        /// RunTriggers only ever sets these to true; CheckParam clears both each time it stores a
        /// changed value.
        /// </summary>
        public bool HasWarning { get; set; }
        public bool HasError { get; set; }
        protected ParamWatchDog WatchDog { get; set; }
        protected abstract void InitParam();
        protected abstract T ProcessParam();
        protected abstract bool CompareParams(T oldParam, T newParam);
        protected abstract void SaveValue();
        protected abstract void SaveStatistics();

        public string Name
        {
            get
            {
                return configParam.Name;
            }
        }

        public bool Active
        {
            get
            {
                return _Active;
            }
            set
            {
                _Active = value;
                // WatchDog is null when the configuration had no OID, and then this setter only
                // records the flag.
                if (_Active)
                    WatchDog?.Start();
                else
                    WatchDog?.Stop();
            }
        }

        /// <summary>
        /// Runs in CheckParam after the change test, so CompareParams compares the stored,
        /// post-processed Value with a fresh reading that has not been post-processed yet.
        /// </summary>
        protected virtual T PostProcess(T processedParam)
        {
            return processedParam;
        }

        /// <summary>
        /// Called last in CheckParam, after the new value and any statistics are saved.
        /// </summary>
        protected virtual void Trigger()
        {

        }

        protected virtual void CheckForPrevParam()
        {
        }

        public object GetValue()
        {
            return this.Value;
        }

        public IParam(SNMPDevice device, ConfigParam configParam) : this(device, configParam, null) { }

        public IParam(SNMPDevice device, ConfigParam configParam, ValueFunction valueFunction)
        {
            this.device = device;
            this.configParam = configParam;
            this.valueFunction = valueFunction;

            if (configParam == null)
                return;
            if (configParam.OID == "")
                return;
            // The group named by device.Group is used without a null check, so the configuration
            // has to provide it or the next line throws.
            configGroup = configParam.GetGroup(device.Group);
            WatchDog = new ParamWatchDog(configGroup.LogPeriod, configGroup.LogUnits);
            WatchDog.SetCheckDelegate(this.CheckParam);
            // InitParam is a virtual call from the base constructor, so it runs before the body of
            // the subclass constructor.
            this.InitParam();

        }




        protected void CheckParam()
        {

            if (configParam == null)
                return;
            // A reading that CompareParams reports equal to Value leads to no store, no save and
            // no trigger.
            T newParam = this.ProcessParam();
            if (!CompareParams(Value, newParam))
            {
                // A null reading leaves Value and both flags as they were.
                if (newParam != null)
                {
                    // Flags from the previous value are cleared before Trigger can set them again.
                    HasError = false;
                    HasWarning = false;
                    newParam = PostProcess(newParam);
                    this.Value = newParam;
                    this.SaveValue();
                    // Statistics follow SaveValue and are saved only when the parameter's
                    // configuration asks for them.
                    if (configParam.Statistics)
                        this.SaveStatistics();
                    this.Trigger();
                }
            }
        }

        /// <summary>
        /// An unknown group leaves the current one in place. The watchdog takes the group's log
        /// period.
        /// </summary>
        public void SetGroup(string group)
        {

            var newGroup = configParam.GetGroup(group);
            if (newGroup == null)
                return;
            configGroup = newGroup;
            WatchDog?.Update(configGroup.LogPeriod, configGroup.LogUnits);
        }

        /// <summary>
        /// Null data gives null with IsString false. An OctetString sets IsString and is decoded as
        /// UTF-8, except that exactly four NUL characters count as no value and give null; any
        /// other SNMP type gives its ToString text.
        /// </summary>
        protected string DecodeParam(ISnmpData data, out bool IsString)
        {
            IsString = false;
            if (data == null)
                return null;
            SnmpType type = data.TypeCode;

            if (type == SnmpType.OctetString)
            {
                IsString = true;
                var str = Encoding.UTF8.GetString((data as OctetString).GetRaw());
                if (str != "\0\0\0\0")
                    return str;
                else
                    return null;
            }

            return data.ToString();
        }




        /// <summary>
        /// Hands one row to ParamCacheContol, keyed by the device serial and this parameter's
        /// configured name, stamped with the current UTC time in yyyy-MM-dd HH:mm:ss form.
        /// </summary>
        public void SaveParamStatistics(string ColumnName, string OID, string Description, int index, string Value, string rawValue)
        {


            ParamCacheContol.SetStatisticsValue(new DeviceStatisticsValue() { Serial = device.Serial, PropName = this.configParam.Name, OID = OID, Value = Value, RawValue = rawValue, Description = Description, Index = index, Created = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") });


            return;
        }


        /// <summary>
        /// Null gives null, and so does an empty string unless IsString is set, which lets an empty
        /// OctetString survive as empty text. Otherwise valueFunction, when present, rewrites the
        /// text with maxValue.
        /// </summary>
        protected string ProcessScalarParam(string param, int maxValue = 100, bool IsString = false)
        {

            if (param == null || (!IsString && param == ""))
                return null;
            var processedParam = param;


            if (valueFunction != null)
            {
                processedParam = valueFunction(this, param, maxValue);
            }
            return processedParam;

        }

        /// <summary>
        /// Compares a reading with the group's thresholds, only when TriggerEnabled is set. Text
        /// that is not a number can match only with the signs = or !=, against the thresholds'
        /// ToString form; a number is tested only when CheckValue is null or returns false. A
        /// threshold of zero disables its check in both branches.
        /// </summary>
        protected void RunTriggers(string param, Func<double, bool> CheckValue)
        {
            if (!configGroup.TriggerEnabled)
                return;

            // errorSign holds SignNotifyWarning and drives the warning checks; warningSign holds
            // SignNotifyError and drives the error checks.
            string warningSign = configGroup.SignNotifyError;
            string errorSign = configGroup.SignNotifyWarning;

            string errorStr = configGroup.ValueNotifyError.ToString();
            string warningStr = configGroup.ValueNotifyWarning.ToString();

            double val;

            // double.TryParse uses the current culture, so whether a text such as 1.5 counts as a
            // number depends on it.
            if (!double.TryParse(param, out val))
            {

                if (errorSign == "=")
                {
                    if ((param == warningStr) && configGroup.ValueNotifyWarning != 0)
                    {
                        this.WarningAmmountReached?.Invoke(this, param);
                        this.HasWarning = true;
                    }
                }
                else if (errorSign == "!=")
                {
                    if (param != warningStr && configGroup.ValueNotifyWarning != 0)
                    {
                        this.WarningAmmountReached?.Invoke(this, param);
                        this.HasWarning = true;
                    }
                }
                if (warningSign == "=")
                {
                    if ((param == errorStr) && configGroup.ValueNotifyError != 0)
                    {
                        this.ErrorAmmountReached?.Invoke(this, param);
                        this.HasError = true;
                    }
                }
                else if (warningSign == "!=")
                {
                    if (param != errorStr && configGroup.ValueNotifyError != 0)
                    {
                        this.ErrorAmmountReached?.Invoke(this, param);
                        this.HasError = true;
                    }
                }

            }
            else
            {

                // CheckValue returning true skips both threshold tests for this reading.
                if (CheckValue == null || !CheckValue(val))
                {
                    if (configGroup.ValueNotifyError != 0)
                    {
                        // Example: sign >=, ValueNotifyError 90, reading 95: 95 >= 90, so
                        // ErrorAmmountReached runs and HasError becomes true. The sign != or any
                        // sign other than these five raises nothing here.
                        switch (warningSign)
                        {
                            case "=":
                                {
                                    if (val == configGroup.ValueNotifyError)
                                    {
                                        this.ErrorAmmountReached?.Invoke(this, param);
                                        this.HasError = true;
                                    }
                                    break;
                                }
                            case ">=":
                                {
                                    if (val >= configGroup.ValueNotifyError)
                                    {
                                        this.ErrorAmmountReached?.Invoke(this, param);
                                        this.HasError = true;
                                    }
                                    break;
                                }
                            case "<=":
                                {
                                    if (val <= configGroup.ValueNotifyError)
                                    {
                                        this.ErrorAmmountReached?.Invoke(this, param);
                                        this.HasError = true;
                                    }
                                    break;
                                }
                            case ">":
                                {
                                    if (val > configGroup.ValueNotifyError)
                                    {
                                        this.ErrorAmmountReached?.Invoke(this, param);
                                        this.HasError = true;
                                    }
                                    break;
                                }
                            case "<":
                                {
                                    if (val < configGroup.ValueNotifyError)
                                    {
                                        this.ErrorAmmountReached?.Invoke(this, param);
                                        this.HasError = true;
                                    }
                                    break;
                                }
                        }

                    }
                    // Tested independently of the error check above, so one reading can raise
                    // both.
                    if (configGroup.ValueNotifyWarning != 0)
                    {
                        switch (errorSign)
                        {
                            case "=":
                                {
                                    if (val == configGroup.ValueNotifyWarning)
                                    {
                                        this.WarningAmmountReached?.Invoke(this, param);
                                        this.HasWarning = true;
                                    }
                                    break;
                                }
                            case ">=":
                                {
                                    if (val >= configGroup.ValueNotifyWarning)
                                    {
                                        this.WarningAmmountReached?.Invoke(this, param);
                                        this.HasWarning = true;
                                    }
                                    break;
                                }
                            case "<=":
                                {
                                    if (val <= configGroup.ValueNotifyWarning)
                                    {
                                        this.WarningAmmountReached?.Invoke(this, param);
                                        this.HasWarning = true;
                                    }
                                    break;
                                }
                            case ">":
                                {
                                    if (val > configGroup.ValueNotifyWarning)
                                    {
                                        this.WarningAmmountReached?.Invoke(this, param);
                                        this.HasWarning = true;
                                    }
                                    break;
                                }
                            case "<":
                                {
                                    if (val < configGroup.ValueNotifyWarning)
                                    {
                                        this.WarningAmmountReached?.Invoke(this, param);
                                        this.HasWarning = true;
                                    }
                                    break;
                                }
                        }
                    }

                }

            }
        }
    }
}
