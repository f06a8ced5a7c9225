/*
 * Keeps in memory the latest value of each device parameter and a queue of statistics rows, and
 * writes both to the database through DeviceEntityModel on two timers. Parameter classes write
 * with SetValue, SetValues and SetStatisticsValue and read with GetParam and GetParams. Each timer
 * flush saves one cache and then swaps in an empty one. The current-value cache is filled once
 * from the stored rows when the class is first used, so GetParam can answer before any new reading
 * arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace SNMPAgent.DeviceControl
{
    /// <summary>
    /// Static cache of latest device readings and pending statistics rows, flushed to the database
    /// by two timers. Its methods run one at a time, so no value is added to a cache while it is
    /// saved and replaced.
    /// </summary>
    static class ParamCacheContol
    {
        static BlockingCollection<DeviceValue> ValuesCache;
        static BlockingCollection<DeviceStatisticsValue> ValuesCacheStatistics;
        static Timer SaveTimer;
        static Timer SaveStatisticsTimer;
        static ParamCacheContol()
        {
            ValuesCache = new BlockingCollection<DeviceValue>();
            ValuesCacheStatistics = new BlockingCollection<DeviceStatisticsValue>();
            SaveTimer = new Timer(PushValues);
            SaveStatisticsTimer = new Timer(PushStatisticsValues);
            // Both timers repeat every 120,000 ms (two minutes); the statistics timer first fires
            // after 60,000 ms, so the two flushes run a minute apart.
            int time = 120000;
            SaveTimer.Change(time, time);
            SaveStatisticsTimer.Change(time / 2, time);
            ReadCachedValues();
        }
        /// <summary>
        /// Copies each stored row into a fresh cache with only PropName, Serial, OID, RawValue and
        /// Value; the stored Changed time is not carried over.
        /// </summary>
        static void ReadCachedValues()
        {
            using (var context = new DeviceEntityModel())
            {
                var dbvalues = context.DeviceValues.ToList();
                ValuesCache = new BlockingCollection<DeviceValue>();
                foreach (var v in dbvalues)
                    ValuesCache.TryAdd(new DeviceValue()
                    {
                        PropName = v.PropName,
                        Serial = v.Serial,
                        OID = v.OID,
                        RawValue = v.RawValue,
                        Value = v.Value
                    });
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        static void PushValues(object e)
        {
            using (var context = new DeviceEntityModel())
            {
                // Deletes only the stored rows whose serial and property name are still in the
                // cache. Rows for anything no longer cached stay in the table. The match runs on the
                // loaded rows, since the query cannot translate CheckForValue.
                context.DeviceValues.RemoveRange(context.DeviceValues.AsEnumerable().Where(v => CheckForValue(v)));
                context.SaveChanges();
                try
                {
                    // Each cached value is inserted as a new row stamped with the current UTC time
                    // in "yyyy-MM-dd HH:mm:ss" form.
                    context.DeviceValues.AddRange(ValuesCache.Select(v => new DeviceValue()
                    {
                        Serial = v.Serial,
                        PropName = v.PropName,
                        OID = v.OID,
                        RawValue = v.RawValue,
                        Value = v.Value,
                        Changed = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                    }));
                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    var mess = "Msg: " + ex.Message;
                    AppServerBase.Utils.ServerLog.LogError(mess + "\n\n " + ex.StackTrace, "");
                    Console.WriteLine(mess);
                }
            }
            // The cache is replaced with an empty one whether or not the insert succeeded, so
            // after each flush GetParam returns null for a parameter until a new value is set.
            ValuesCache.Dispose();
            ValuesCache = new BlockingCollection<DeviceValue>();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        static void PushStatisticsValues(object e)
        {
            using (var context = new DeviceEntityModel())
            {
                try
                {
                    // All queued rows are inserted as they are, duplicates included; the queue is
                    // emptied afterwards even when SaveChanges throws.
                    context.DeviceStatisticsValues.AddRange(ValuesCacheStatistics);
                    context.SaveChanges();
                }
                catch (Exception ex)
                {
                    var mess = "Msg: " + ex.Message;
                    AppServerBase.Utils.ServerLog.LogError(mess + "\n\n " + ex.StackTrace, "");
                    Console.WriteLine(mess);
                }
            }
            ValuesCacheStatistics.Dispose();
            ValuesCacheStatistics = new BlockingCollection<DeviceStatisticsValue>();
        }

        /// <summary>
        /// True when at least one cached value has the same serial and property name, whatever its
        /// OID; it scans the whole cache for each stored row.
        /// </summary>
        static bool CheckForValue(DeviceValue dv)
        {
            var checkValue = ValuesCache.Where(vl => vl.Serial == dv.Serial &&
                                        vl.PropName == dv.PropName).Count();
            return checkValue > 0;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SetValue(DeviceValue param)
        {
            // A cached entry matches only on property name, OID and serial together; a hit is
            // updated in place, otherwise the passed object itself is stored, so later changes the
            // caller makes to it show in the cache.
            var cached = ValuesCache.Where(p => p.PropName == param.PropName &&
                              p.OID == param.OID && p.Serial == param.Serial).FirstOrDefault();
            if (cached != null)
            {
                cached.RawValue = param.RawValue;
                cached.Value = param.Value;
                return;
            }
            ValuesCache.TryAdd(param);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SetValues(DeviceValue param, List<DeviceValue> Values)
        {
            // Each value is keyed by param's serial and property name plus the value's own OID;
            // param's own OID and values are not used. Two values with different OIDs under one
            // param give or update two cache entries.
            foreach (var value in Values)
            {
                var cached = ValuesCache.Where(p => p.PropName == param.PropName &&
                                  p.Serial == param.Serial && p.OID == value.OID).FirstOrDefault();
                if (cached == null)
                {
                    ValuesCache.TryAdd(new DeviceValue()
                    {
                        PropName = param.PropName,
                        Serial = param.Serial,
                        Value = value.Value,
                        OID = value.OID,
                        RawValue = value.RawValue
                    });
                }
                else
                {
                    cached.Value = value.Value;
                    cached.RawValue = value.RawValue;
                }
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static string GetParam(string Serial, string Name, out string RawValue)
        {
            // Matches on name and serial only, so when several OIDs are cached under one name, the
            // first one found is returned. With no match, both the result and RawValue are null.
            var checkRecord = ValuesCache?.Where(v => v.PropName == Name &&
                                v.Serial == Serial)?.FirstOrDefault();
            RawValue = checkRecord?.RawValue;
            return checkRecord?.Value;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static List<SNMPValue> GetParams(string Serial, string Name, string OID)
        {
            // OID is matched as a substring of each cached OID, so every entry whose OID contains
            // it is returned, in cache order.
            return ValuesCache.Where(v => v.PropName == Name &&
                                v.Serial == Serial && v.OID.Contains(OID)).Select(v => new SNMPValue(v.OID, v.Value, v.RawValue)).ToList();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void SetStatisticsValue(DeviceStatisticsValue param)
        {
            // Rows are only queued here; they reach the database at the next PushStatisticsValues.
            ValuesCacheStatistics.TryAdd(param);
        }
    }
}
