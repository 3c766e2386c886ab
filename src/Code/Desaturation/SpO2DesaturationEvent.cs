using System;

namespace Zentevik.Obtedex.TherapyParsing.Common
{
    /// <summary>
    /// One detected desaturation, holding its start time, its length and the lowest SpO2 reached,
    /// in whole percent.
    /// </summary>
    public class SpO2DesaturationEvent
    {
        #region Constructures

        /// <summary>
        /// A default instance has DateTime's default start, a zero duration and a MinimumO2 of 0.
        /// </summary>
        public SpO2DesaturationEvent()
        {
            StartTime = new DateTime();
            Duration = new TimeSpan();
            MinimumO2 = 0;
        }

        public SpO2DesaturationEvent(DateTime startTime, TimeSpan duration, short minimumO2)
        {
            this.StartTime = startTime;
            this.Duration = duration;
            this.MinimumO2 = minimumO2;
        }

        #endregion




        #region Properties

        /// <summary>
        /// Time when the Desaturation event was started to consider.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Duration of the Desaturation event considered. Should be greater than zero.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Minimum value of O2 for the event consider for desaturation. A zero value is not considered as a valid value.
        /// </summary>
        public short MinimumO2 { get; set; }
        #endregion
    }
}
