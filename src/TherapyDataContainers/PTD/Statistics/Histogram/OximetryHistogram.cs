using System;
using System.Collections;
using System.Collections.Generic;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.Histogram
{
    /// <summary>
    /// The kinds of histogram counters.
    /// </summary>
    public enum HistogramCounterTypes
    {
        Duration
    }

    /// <summary>
    /// The SpO2 histogram of a session: the counters at each O2 saturation level.
    /// </summary>
    public class OximetryHistogram : Statistic, IEnumerable<HistogramCountersAtO2SaturationLevel>
    {
        #region Fields

        private readonly List<HistogramCountersAtO2SaturationLevel> levels = new List<HistogramCountersAtO2SaturationLevel>();

        #endregion




        #region Constructors

        public OximetryHistogram(DateTime start)
        {
            this.Start = start;
        }

        #endregion




        #region Properties

        /// <summary>
        /// Start of the period the histogram covers.
        /// </summary>
        public DateTime Start { get; }

        #endregion




        #region Methods

        /// <summary>
        /// Adds the counters of one O2 saturation level.
        /// </summary>
        public void Add(HistogramCountersAtO2SaturationLevel level)
        {
            this.levels.Add(level);
        }

        /// <summary>
        /// Enumerates the levels in the order they were added.
        /// </summary>
        public IEnumerator<HistogramCountersAtO2SaturationLevel> GetEnumerator()
        {
            return this.levels.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }

    /// <summary>
    /// The histogram counters at one O2 saturation level.
    /// </summary>
    public class HistogramCountersAtO2SaturationLevel : List<HistogramCounterStatistic>
    {
        #region Constructors

        public HistogramCountersAtO2SaturationLevel(int o2SaturationLevel)
        {
            this.O2SaturationLevel = o2SaturationLevel;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The SpO2 level, in percent.
        /// </summary>
        public int O2SaturationLevel { get; }

        #endregion




        #region Methods

        /// <summary>
        /// Finds the counter of the given type, or null.
        /// </summary>
        public HistogramCounterStatistic FindCounterInHistogram(HistogramCounterTypes counterType)
        {
            return this.Find(counter => counter.Type == counterType);
        }

        #endregion
    }

    /// <summary>
    /// One counter of a histogram level.
    /// </summary>
    public class HistogramCounterStatistic
    {
        #region Constructors

        public HistogramCounterStatistic(HistogramCounterTypes type, uint value)
        {
            this.Type = type;
            this.StatValue = value;
        }

        #endregion




        #region Properties

        /// <summary>
        /// What the counter counts.
        /// </summary>
        public HistogramCounterTypes Type { get; }

        /// <summary>
        /// The count.
        /// </summary>
        public uint StatValue { get; set; }

        #endregion
    }
}
