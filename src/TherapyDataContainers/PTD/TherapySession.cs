using System;
using System.Collections.Generic;
using System.Linq;
using Zentevik.Obtedex.TherapyDataContainers.Base;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Events;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.Histogram;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD
{
    /// <summary>
    /// One therapy session: its events, its patient connections and its statistics.
    /// </summary>
    public class TherapySession
    {
        #region Constructors

        public TherapySession(DateTime sessionStartTime)
        {
            this.SessionStartTime = sessionStartTime;
            this.EventLog = new List<DeviceEvent>();
            this.PatientConnections = new List<StateChangeEvent>();
            this.SessionStatistics = new List<Statistic>();
        }

        #endregion




        #region Properties

        /// <summary>
        /// Start of the session; event times are relative to it.
        /// </summary>
        public DateTime SessionStartTime { get; }

        /// <summary>
        /// Length of the session.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The therapy mode of the session.
        /// </summary>
        public TherapyMode TherapyMode { get; set; }

        /// <summary>
        /// Identifies the session within its device data.
        /// </summary>
        public uint SessionID { get; set; }

        /// <summary>
        /// Where the session's data came from.
        /// </summary>
        public string DataSource { get; set; }

        /// <summary>
        /// Why the session stopped.
        /// </summary>
        public string StopCondition { get; set; }

        /// <summary>
        /// Why the session started.
        /// </summary>
        public string StartCondition { get; set; }

        /// <summary>
        /// The session's statistics, at most one of each kind.
        /// </summary>
        public List<Statistic> SessionStatistics { get; set; }

        /// <summary>
        /// Data of the session that only one kind of device has.
        /// </summary>
        public object DeviceSpecificTherapySessionData { get; set; }

        /// <summary>
        /// The patient connections: PatientConnect events, each covering its Duration from its relative time.
        /// </summary>
        public List<StateChangeEvent> PatientConnections { get; set; }

        /// <summary>
        /// Whether the session has periodic (waveform) data.
        /// </summary>
        public bool HasPeriodicData { get; set; }

        /// <summary>
        /// The prescription the session ran under.
        /// </summary>
        public object Prescription { get; set; }

        /// <summary>
        /// The session's events.
        /// </summary>
        public List<DeviceEvent> EventLog { get; }

        /// <summary>
        /// The session's oximetry summary, or null.
        /// </summary>
        public OximetrySummary OximetrySummary
        {
            get { return this.SessionStatistics.OfType<OximetrySummary>().FirstOrDefault(); }
        }

        /// <summary>
        /// The session's oximetry histogram, or null.
        /// </summary>
        public OximetryHistogram OximetryHistogram
        {
            get { return this.SessionStatistics.OfType<OximetryHistogram>().FirstOrDefault(); }
        }

        /// <summary>
        /// The session's trend summary, or null.
        /// </summary>
        public TherapyDeviceSummary TherapyDeviceSummary
        {
            get { return this.SessionStatistics.OfType<TherapyDeviceSummary>().FirstOrDefault(); }
        }

        #endregion




        #region Methods

        /// <summary>
        /// Adds an event to the event log.
        /// </summary>
        public void AddEvent(DeviceEvent deviceEvent)
        {
            this.EventLog.Add(deviceEvent);
        }

        /// <summary>
        /// Adds a statistic, replacing the one of the same kind that the session holds.
        /// </summary>
        public void AddStatistics(Statistic statistic)
        {
            Type kind = KindOf(statistic);

            this.SessionStatistics.RemoveAll(existing => KindOf(existing) == kind);
            this.SessionStatistics.Add(statistic);
        }

        /// <summary>
        /// Finds the patient connection that covers the given time, or null.
        /// </summary>
        public StateChangeEvent FindConnection(DateTime time)
        {
            foreach (StateChangeEvent connection in this.PatientConnections)
            {
                DateTime connectionStart = this.SessionStartTime + connection.EventRelativeTime;

                if (time >= connectionStart && time < connectionStart + connection.Duration)
                {
                    return connection;
                }
            }

            return null;
        }

        /// <summary>
        /// The kind of a statistic: its class that derives directly from Statistic.
        /// </summary>
        private static Type KindOf(Statistic statistic)
        {
            Type kind = statistic.GetType();

            while (kind.BaseType != typeof(Statistic))
            {
                kind = kind.BaseType;
            }

            return kind;
        }

        #endregion
    }
}
