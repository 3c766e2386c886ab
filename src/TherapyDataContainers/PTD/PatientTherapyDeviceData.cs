using System;
using System.Collections.Generic;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Periodic;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD
{
    /// <summary>
    /// The therapy data read from one device: the device, its sessions and their periodic channels.
    /// </summary>
    public class PatientTherapyDeviceData
    {
        #region Constructors

        public PatientTherapyDeviceData()
        {
            this.Sessions = new TherapySessions();
            this.ChannelSets = new Dictionary<uint, List<Channel>>();
        }

        #endregion




        #region Properties

        /// <summary>
        /// The therapy sessions.
        /// </summary>
        public TherapySessions Sessions { get; }

        /// <summary>
        /// The periodic channels of each session, by the session's SessionID.
        /// </summary>
        public Dictionary<uint, List<Channel>> ChannelSets { get; }

        /// <summary>
        /// End of the period the data covers.
        /// </summary>
        public DateTime EndRange { get; set; }

        /// <summary>
        /// The device's serial number.
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// The device's model number.
        /// </summary>
        public string ModelNumber { get; set; }

        /// <summary>
        /// The device's firmware version.
        /// </summary>
        public string DeviceFirmwareVersion { get; set; }

        /// <summary>
        /// Encore ID of the modem the data came through.
        /// </summary>
        public string ModemEncoreID { get; set; }

        /// <summary>
        /// The category of the data's source.
        /// </summary>
        public string DataSourceCategory { get; set; }

        /// <summary>
        /// Where the data came from.
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// How the data was carried.
        /// </summary>
        public string TransportSource { get; set; }

        #endregion




        #region Methods

        /// <summary>
        /// Finds the session with the given SessionID, or null.
        /// </summary>
        public TherapySession FindSession(uint sessionID)
        {
            return this.Sessions.Find(session => session.SessionID == sessionID);
        }

        #endregion
    }
}
