/*
 * Runs two timers for one device parameter: a repeating check timer whose period comes from
 * LogPeriod and Units, and a daily timer aimed at 04:00 local time. Each timer only invokes a
 * delegate supplied through SetCheckDelegate or SetPrevParamDelegate, and an unset delegate makes
 * the firing do nothing. Start and Stop switch the check timer, and Update rebuilds it only while
 * active.
 */
using SNMPAgent.Configuration;
using System;
using System.Threading;

namespace SNMPAgent.DeviceControl
{
    public class ParamWatchDog
    {
        private Action GotPrevParam;
        private Action CheckParam;
        private Timer checkTimer;
        private Timer prevValueTimer;
        private bool Active;
        private float LogPeriod;
        private string Units;
        private int PeriodTime = 30000;
        public ParamWatchDog(float LogPeriod, string Units)
        {
            this.LogPeriod = LogPeriod;
            this.Units = Units;
        }
        public void Update(float LogPeriod, string Units)
        {
            this.LogPeriod = LogPeriod;
            this.Units = Units;
            if (Active)
                SetTimer();
        }

        ~ParamWatchDog()
        {
            checkTimer?.Dispose();
            prevValueTimer?.Dispose();
        }

        public void Start()
        {
            if (Active)
                return;
            Active = true;
            SetTimer();
        }
        public void Stop()
        {
            if (!Active)
                return;
            Active = false;
            // Timeout.Infinite for both values halts the timer without disposing it; a later Start
            // builds a new one through SetTimer.
            checkTimer?.Change(-1, -1);
        }
        void SetTimer()
        {
            // An unknown unit gives a multiplier of 0 and so a period of 0; then no timer is
            // built, and any running one keeps its old period.
            var period = LogPeriod * GetMultiplier(Units);
            if (period == 0)
                return;
            // Fractional seconds are kept: 2.5 × 1 becomes 2500 ms.
            PeriodTime = (int)(period * 1000);
            checkTimer?.Dispose();
            checkTimer = new Timer(CheckFired);
            checkTimer.Change(PeriodTime, PeriodTime);
        }
        public void SetPrevValueTimer()
        {
            // The first due time is the next 04:00 local time. At 05:00 it is tomorrow's, 23 hours
            // or 82,800,000 ms away; at exactly 04:00 the span is 0 and the timer fires at once.
            // It then repeats every 86,400,000 ms.
            var now = DateTime.Now;
            var check = DateTime.Today.AddHours(4);
            if (now > check)
                check = check.AddDays(1);
            var span = (int)(check - now).TotalMilliseconds;
            prevValueTimer = new Timer(GetPreviousParam);
            prevValueTimer.Change(span, (int)TimeSpan.FromDays(1).TotalMilliseconds);
        }
        public void SetCheckDelegate(Action checkDelegate)
        {
            CheckParam = checkDelegate;
        }
        public void SetPrevParamDelegate(Action prevParamDelegate)
        {
            GotPrevParam = prevParamDelegate;
        }

        void GetPreviousParam(Object stateInfo)
        {
            GotPrevParam?.Invoke();
        }
        void CheckFired(Object source)
        {
            CheckParam?.Invoke();
        }


        /// <summary>
        /// Returns the IntValue of the first LogUnits entry that compares equal to the units
        /// string, or 0 when none does.
        /// </summary>
        int GetMultiplier(string cfgUnits)
        {
            foreach (var u in LogUnits.Values)
                if (u == cfgUnits)
                    return u.IntValue;
            return 0;
        }
    }
}
