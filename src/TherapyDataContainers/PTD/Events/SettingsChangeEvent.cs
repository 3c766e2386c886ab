using System;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Events
{
    /// <summary>
    /// The kinds of settings change events.
    /// </summary>
    public enum SettingsChangeEventType
    {
        SetCPAPPressure,
        SetTargetPressure,
        SetTherapeuticPressure,
        SetMaximumPressure,
        SetMinimumPressure,
        SetRiseTimeShowTime,
        SetHumidifierSetting
    }

    /// <summary>
    /// A change of one of the device's settings.
    /// </summary>
    public class SettingsChangeEvent : DeviceEvent
    {
        #region Constructors

        public SettingsChangeEvent(SettingsChangeEventType type, TimeSpan eventRelativeTime, float setting)
            : base(DeviceEventCategory.Settings, eventRelativeTime, setting)
        {
            this.Type = type;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The setting that changed.
        /// </summary>
        public SettingsChangeEventType Type { get; }

        /// <summary>
        /// The new setting: the event's Value.
        /// </summary>
        public float Setting
        {
            get { return this.Value; }
        }

        #endregion
    }
}
