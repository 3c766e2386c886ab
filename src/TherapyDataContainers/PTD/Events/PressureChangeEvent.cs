using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of pressure change events.
    /// </summary>
    public enum PressureChangeEventType
    {
        ConstantPressure,
        TargetPressure,
        TherapeuticPressure
    }

    /// <summary>
    /// A change of the pressure the device delivers.
    /// </summary>
    public class PressureChangeEvent : DeviceEvent
    {
        #region Constructors

        public PressureChangeEvent(PressureChangeEventType type, TimeSpan eventRelativeTime, float pressure)
            : base(DeviceEventCategory.Pressure, eventRelativeTime, pressure)
        {
            this.Type = type;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The kind of pressure that changed.
        /// </summary>
        public PressureChangeEventType Type { get; }

        /// <summary>
        /// The new pressure: the event's Value.
        /// </summary>
        public float Pressure
        {
            get { return this.Value; }
        }

        #endregion
    }
}
