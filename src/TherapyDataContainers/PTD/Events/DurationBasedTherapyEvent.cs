using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of duration based therapy events.
    /// </summary>
    public enum DurationBasedTherapyEventType
    {
        SPO2Desat
    }

    /// <summary>
    /// A deferred therapy event that carries its own duration, such as an SpO2 desaturation.
    /// </summary>
    public class DurationBasedTherapyEvent : DeviceEvent
    {
        #region Constructors

        public DurationBasedTherapyEvent(DurationBasedTherapyEventType type, TimeSpan eventRelativeTime, TimeSpan duration)
            : base(DeviceEventCategory.Deferred, eventRelativeTime, 0)
        {
            this.Type = type;
            this.Duration = duration;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The kind of event.
        /// </summary>
        public DurationBasedTherapyEventType Type { get; }

        #endregion
    }
}
