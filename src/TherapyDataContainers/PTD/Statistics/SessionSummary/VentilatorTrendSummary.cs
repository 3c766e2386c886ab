using Zentevik.Obtedex.TherapyDataContainers.Base;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// The trend summary of a ventilator session.
    /// </summary>
    public class VentilatorTrendSummary : TherapyDeviceSummary
    {
        #region Constructors

        public VentilatorTrendSummary(TherapyMode therapyMode)
            : base(therapyMode)
        {
        }

        #endregion




        #region Properties

        /// <summary>
        /// Time-weighted average exhaled minute ventilation.
        /// </summary>
        public float AvgMinuteVent { get; set; }

        #endregion
    }
}
