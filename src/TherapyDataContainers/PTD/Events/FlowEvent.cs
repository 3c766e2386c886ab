using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of flow events.
    /// </summary>
    public enum FlowEventType
    {
        BreathRate,
        ExhaledTidalVolume,
        PeakFlow,
        TriggeredBreath,
        ExhaledMinuteVentilation
    }

    /// <summary>
    /// A flow figure reported by the device.
    /// </summary>
    public class FlowEvent : DeviceEvent
    {
        #region Constructors

        public FlowEvent(FlowEventType type, TimeSpan eventRelativeTime, float value)
            : base(DeviceEventCategory.Flow, eventRelativeTime, value)
        {
            this.Type = type;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The flow figure the event reports.
        /// </summary>
        public FlowEventType Type { get; }

        #endregion
    }
}
