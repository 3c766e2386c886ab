using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of therapy (alarm) events.
    /// </summary>
    public enum TherapyEventType
    {
        Apnea,
        ExhaledMVHigh,
        ExhaledMVLow,
        PressureLow,
        PressureSupportLow,
        ExhaledTidalVolumeLow,
        LowLeak
    }

    /// <summary>
    /// A therapy alarm; its Value is the alarm count.
    /// </summary>
    public class TherapyEvent : DeviceEvent
    {
        #region Constructors

        public TherapyEvent(TherapyEventType type, TimeSpan eventRelativeTime, float alarmCount)
            : base(DeviceEventCategory.Therapy, eventRelativeTime, alarmCount)
        {
            this.Type = type;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The alarm the event reports.
        /// </summary>
        public TherapyEventType Type { get; }

        #endregion
    }
}
