using Zentevik.Obtedex.TherapyDataContainers.Base;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// The trend summary of a Synchrony or BiLevel session: average pressures and flows, and alarm counts.
    /// </summary>
    public class SynchronyTrendSummary : TherapyDeviceSummary
    {
        #region Constructors

        public SynchronyTrendSummary(TherapyMode therapyMode)
            : base(therapyMode)
        {
        }

        #endregion




        #region Properties

        /// <summary>
        /// Time-weighted average breath rate.
        /// </summary>
        public float AvgBreathRate { get; set; }

        /// <summary>
        /// Time-weighted average CPAP pressure.
        /// </summary>
        public float AvgCPAP { get; set; }

        /// <summary>
        /// Time-weighted average EPAP pressure.
        /// </summary>
        public float AvgEPAP { get; set; }

        /// <summary>
        /// Time-weighted average IPAP pressure.
        /// </summary>
        public float AvgIPAP { get; set; }

        /// <summary>
        /// Time-weighted average exhaled tidal volume.
        /// </summary>
        public float AvgExhaledTidal { get; set; }

        /// <summary>
        /// Time-weighted average peak inspiratory flow.
        /// </summary>
        public float AvgPeakInsFlow { get; set; }

        /// <summary>
        /// Time-weighted average of triggered breaths.
        /// </summary>
        public float AvgTrigBreath { get; set; }

        /// <summary>
        /// Time-weighted average exhaled minute ventilation.
        /// </summary>
        public float AvgMinuteVent { get; set; }

        /// <summary>
        /// Number of apnea alarms.
        /// </summary>
        public uint ApneaAlarmCount { get; set; }

        /// <summary>
        /// Number of high exhaled minute ventilation alarms.
        /// </summary>
        public uint HighPressureOutCount { get; set; }

        /// <summary>
        /// Number of low exhaled minute ventilation alarms.
        /// </summary>
        public uint LowMinuteVentCount { get; set; }

        /// <summary>
        /// Number of low pressure alarms.
        /// </summary>
        public uint LowPressureOutCount { get; set; }

        /// <summary>
        /// Number of low pressure support alarms.
        /// </summary>
        public uint LowPressureSupportCount { get; set; }

        /// <summary>
        /// Number of low exhaled tidal volume alarms.
        /// </summary>
        public uint LowTidalVolumeCount { get; set; }

        /// <summary>
        /// Number of low leak (patient disconnect) alarms.
        /// </summary>
        public uint PatientDisconnectCount { get; set; }

        #endregion
    }
}
