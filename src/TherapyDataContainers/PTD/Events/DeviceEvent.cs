using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The categories of device events.
    /// </summary>
    public enum DeviceEventCategory
    {
        Pressure,
        State,
        Settings,
        Flow,
        Therapy,
        Deferred,
        State_Change
    }

    /// <summary>
    /// Base of the events in a therapy session's event log, timed relative to the session start.
    /// Events compare by their relative time, which is the order of the event log.
    /// </summary>
    public abstract class DeviceEvent : IComparable<DeviceEvent>
    {
        #region Constructors

        protected DeviceEvent(DeviceEventCategory eventType, TimeSpan eventRelativeTime, float value)
        {
            this.EventType = eventType;
            this.EventRelativeTime = eventRelativeTime;
            this.Value = value;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The category of the event, fixed by each kind of event.
        /// </summary>
        public DeviceEventCategory EventType { get; }

        /// <summary>
        /// Time of the event relative to the session start.
        /// </summary>
        public TimeSpan EventRelativeTime { get; set; }

        /// <summary>
        /// How long the event lasted.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The value the event carries (a pressure, a setting, a flow figure or an alarm count).
        /// </summary>
        public float Value { get; }

        #endregion




        #region Methods

        /// <summary>
        /// Compares two events by their relative time.
        /// </summary>
        public int CompareTo(DeviceEvent other)
        {
            return this.EventRelativeTime.CompareTo(other.EventRelativeTime);
        }

        #endregion
    }
}
