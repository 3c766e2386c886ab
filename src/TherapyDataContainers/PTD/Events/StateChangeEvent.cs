using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of state change events.
    /// </summary>
    public enum StateChangeEventType
    {
        Startup,
        Pause,
        Resume,
        PatientConnect,
        PatientDisconnect,
        MaskOn,
        MaskOff,
        AwayModeStart,
        AwayModeEnd
    }

    /// <summary>
    /// A change of the device's or the patient's state. A PatientConnect event with its Duration is a patient connection.
    /// </summary>
    public class StateChangeEvent : DeviceEvent
    {
        #region Constructors

        public StateChangeEvent(StateChangeEventType type, TimeSpan eventRelativeTime)
            : base(DeviceEventCategory.State_Change, eventRelativeTime, 0)
        {
            this.Type = type;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The state change; the duration based conversion rewrites it.
        /// </summary>
        public StateChangeEventType Type { get; set; }

        #endregion
    }
}
