using System;
using System.Collections.Generic;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// The minimum, maximum and average figures of an oximetry summary.
    /// </summary>
    public enum MMAPTypes
    {
        Spo2Max,
        Spo2Min,
        Spo2Avg,
        O2DesatIndex,
        PulseRateMax,
        PulseRateMin,
        PulseRateAvg
    }

    /// <summary>
    /// The times at an SpO2 level of an oximetry summary.
    /// </summary>
    public enum TimeAtTypes
    {
        DurationBelow90
    }

    /// <summary>
    /// The counters of an oximetry summary.
    /// </summary>
    public enum CounterTypes
    {
        Desat4PerHourIndex
    }

    /// <summary>
    /// The oximetry figures of a session.
    /// </summary>
    public class OximetrySummary : Statistic
    {
        #region Fields

        private readonly Dictionary<MMAPTypes, float> mmapStatistics = new Dictionary<MMAPTypes, float>();
        private readonly Dictionary<TimeAtTypes, TimeSpan> timeAtStatistics = new Dictionary<TimeAtTypes, TimeSpan>();
        private readonly Dictionary<CounterTypes, uint> counterStatistics = new Dictionary<CounterTypes, uint>();

        #endregion




        #region Methods

        /// <summary>
        /// Sets a minimum, maximum or average figure.
        /// </summary>
        public void SetStatistic(MMAPTypes type, float value)
        {
            this.mmapStatistics[type] = value;
        }

        /// <summary>
        /// Sets a time at an SpO2 level.
        /// </summary>
        public void SetStatistic(TimeAtTypes type, TimeSpan value)
        {
            this.timeAtStatistics[type] = value;
        }

        /// <summary>
        /// Sets a counter.
        /// </summary>
        public void SetStatistic(CounterTypes type, uint value)
        {
            this.counterStatistics[type] = value;
        }

        /// <summary>
        /// Gets a minimum, maximum or average figure that was set.
        /// </summary>
        public float GetStatistic(MMAPTypes type)
        {
            return this.mmapStatistics[type];
        }

        /// <summary>
        /// Gets a time at an SpO2 level that was set.
        /// </summary>
        public TimeSpan GetStatistic(TimeAtTypes type)
        {
            return this.timeAtStatistics[type];
        }

        /// <summary>
        /// Gets a counter that was set.
        /// </summary>
        public uint GetStatistic(CounterTypes type)
        {
            return this.counterStatistics[type];
        }

        #endregion
    }
}
