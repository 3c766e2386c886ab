using Zentevik.Obtedex.TherapyDataContainers.Base;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// The trend summary of a CPAP or BiLevel session: average pressures and last settings.
    /// </summary>
    public class ClassicTrendSummary : TherapyDeviceSummary
    {
        #region Constructors

        public ClassicTrendSummary(TherapyMode therapyMode)
            : base(therapyMode)
        {
        }

        #endregion




        #region Properties

        /// <summary>
        /// Time-weighted average CPAP pressure.
        /// </summary>
        public float AvgCpap { get; set; }

        /// <summary>
        /// Time-weighted average EPAP pressure.
        /// </summary>
        public float AvgEpap { get; set; }

        /// <summary>
        /// Time-weighted average IPAP pressure.
        /// </summary>
        public float AvgIpap { get; set; }

        /// <summary>
        /// Last maximum APAP pressure setting.
        /// </summary>
        public float OverallMaxAPAPsetting { get; set; }

        /// <summary>
        /// Last minimum APAP pressure setting.
        /// </summary>
        public float OverallMinAPAPsetting { get; set; }

        /// <summary>
        /// Last flex (rise time) setting.
        /// </summary>
        public float LastFlexSetting { get; set; }

        /// <summary>
        /// Last CPAP pressure, -1 when the session has none.
        /// </summary>
        public float LastCPAPpressure { get; set; }

        /// <summary>
        /// Last IPAP pressure, -1 when the session has none.
        /// </summary>
        public float LastIPAPpressure { get; set; }

        /// <summary>
        /// Last EPAP pressure, -1 when the session has none.
        /// </summary>
        public float LastEPAPpressure { get; set; }

        /// <summary>
        /// Last humidifier setting.
        /// </summary>
        public uint LastHumidifierSetting { get; set; }

        #endregion
    }
}
