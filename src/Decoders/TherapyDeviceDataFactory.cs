using System;
using System.Collections.Generic;
using System.Linq;
using Zentevik.Obtedex.TherapyDataContainers.PTD;
using System.Diagnostics;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary;
using Encore.Utilities;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Events;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.Histogram;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Periodic;
using Zentevik.Obtedex.TherapyDataContainers.Base;

namespace Zentevik.Obtedex.TherapyParsing.Common.Decoders
{
    /// <summary>
    /// This class represent the factory for the renderers
    /// </summary>
    [Serializable]
    public class TherapyDeviceDataFactory
    {
        /// <summary>
        /// Every other member is static, so an instance holds no state and callers never need one
        /// to use the factory.
        /// </summary>
        public TherapyDeviceDataFactory()
        {
        }

        /// <summary>
        /// Merges two TDD objects
        /// </summary>
        /// <param name="tdd1">TDD1 to be Merged</param>
        /// <param name="tdd2">TDD2 to be Merged</param>
        /// <returns>Merged PatientTherapyDeviceData object </returns>
        /// <remarks>WARNING  Currently, this is returning tdd1, which is the originally passed in TTD1 object with updates applied directly (i.e. not a true merge, no new object is created)</remarks>
        public static PatientTherapyDeviceData Merge(PatientTherapyDeviceData tdd1, PatientTherapyDeviceData tdd2, DateTime startTime, DateTime endTime)
        {
            // Because the result is tdd1 itself, a caller that needs the original tdd1 unchanged
            // must pass in a copy.
            PatientTherapyDeviceData mergedDevice = tdd1;

            //Construct a map of sessions in TDD1 for easy lookup
            IDictionary<DateTime, TherapySession> tdd1SessionMap = new SortedDictionary<DateTime, TherapySession>();
            // Sessions are keyed by exact start time. SortedDictionary.Add throws
            // ArgumentException on a duplicate key, so tdd1 must not hold two sessions that start
            // at the same instant.
            foreach (TherapySession session in tdd1.Sessions)
            {
                tdd1SessionMap.Add(session.SessionStartTime, session);
            }

            //Iterate through the new TDD to find new therapy sessions to
            //add to the already existing therapy session list
            foreach (TherapySession session2 in tdd2.Sessions)
            {
                // Only tdd2 sessions that overlap the open window (startTime, endTime) are
                // considered: the session must end strictly after startTime and start strictly
                // before endTime. For example, a session from 22:00 lasting 8 hours, checked
                // against the window 05:00–12:00, ends at 06:00 (after 05:00) and starts before
                // 12:00, so it is considered. A session that ends exactly at startTime is skipped.
                if (session2.SessionStartTime + session2.Duration > startTime &&
                    session2.SessionStartTime < endTime)
                {

                    //Use the start time as a lookup into the map of TTD sessions
                    if (tdd1SessionMap.ContainsKey(session2.SessionStartTime))
                    {
                        //Our use of the date time as a key may fail when we go through a fall back time change

                        TherapySession session1 = tdd1SessionMap[session2.SessionStartTime];

                        // Positive when the tdd1 session is the longer one, for example 28800 -
                        // 28830 = -30 seconds.
                        double differenceInSessionDurationInSeconds = session1.Duration.TotalSeconds - session2.Duration.TotalSeconds;

                        // A tdd2 session counts as a repeat only if it has the same start time,
                        // its duration is within 60 seconds either way (inclusive), and its
                        // therapy mode is the same. With durations 28800 s and 28830 s the
                        // difference is -30, so the session is skipped. A difference of 61 s or a
                        // different mode appends it, which leaves two sessions in the result with
                        // the same start time.
                        if ( (differenceInSessionDurationInSeconds >= -60) &&
                            (differenceInSessionDurationInSeconds <= 60) &&
                            (session1.TherapyMode == session2.TherapyMode) )
                    {
                        // Skips the Add below, so a repeated session is never appended twice.
                        continue;
                        }

                    }

                    //Add missing sessions from the update to the master TTD
                    //If this second therapy session does not exist in the first TDD, we need to add it.
                    mergedDevice.Sessions.Add(session2);
                }
            }

            // Device identity and source fields are copied from tdd2 only when its EndRange is
            // strictly later than tdd1's. When the ranges are equal or tdd2 is older, tdd1's
            // identity stays, although tdd2's sessions have already been merged above.
            if (tdd2.EndRange > tdd1.EndRange)
            {
                //This call is what applies any updates from TDD2 to the overall updated TDD1
                //For example, we want to update the modem encore Id in the file if we receive a new data packet from the modem
                mergedDevice.SerialNumber = tdd2.SerialNumber;
                mergedDevice.ModelNumber = tdd2.ModelNumber;
                mergedDevice.DeviceFirmwareVersion = tdd2.DeviceFirmwareVersion;
                mergedDevice.ModemEncoreID = tdd2.ModemEncoreID;
                mergedDevice.DataSourceCategory = tdd2.DataSourceCategory;
                mergedDevice.DataSource = tdd2.DataSource;
                mergedDevice.TransportSource = tdd2.TransportSource;
            }

            // This is the same reference as tdd1, and its Sessions collection now also holds the
            // appended tdd2 sessions.
            return mergedDevice;
        }

        /// <summary>
        /// Generate classic session trend summaries.
        /// </summary>
        /// <param name="therapySessions"></param>
        public static void GenerateClassicTrendSummaries(TherapySessions therapySessions)
        {
            // Builds a new ClassicTrendSummary for every session from that session's event log and
            // attaches it with AddStatistics, so running this twice calls AddStatistics twice per
            // session.
            foreach (TherapySession session in therapySessions)
            {
                // Initialize new stats object
                ClassicTrendSummary stats = new ClassicTrendSummary(session.TherapyMode);

                // Total time covered by pressure events of each kind. It stays zero when that kind
                // never appears with a positive duration, and that decides below whether a
                // time-weighted average can be computed.
                TimeSpan cpapInSeconds = TimeSpan.Zero;
                TimeSpan epapInSeconds = TimeSpan.Zero;
                TimeSpan ipapInSeconds = TimeSpan.Zero;

                // Running sums of duration in seconds times value. Dividing by the matching total
                // duration gives a time-weighted average: 3600 s at 10 plus 1800 s at 12 gives
                // 57600 / 5400 ≈ 10.67.
                float cpapTimeXsetting = 0;
                float epapTimeXsetting = 0;
                float ipapTimeXsetting = 0;
                // -1 means no event has set the value. After the loop, each average uses the
                // weighted sum when any duration was gathered, otherwise it falls back to the last
                // seen value if that is >= 0, and otherwise it is left unset. The Last*pressure
                // fields are copied without a check and can therefore be -1.
                float? cpapSetting = -1;
                float? epapSetting = -1;
                float? ipapSetting = -1;
                float? settingMaxAPAP = -1;
                float? settingMinAPAP = -1;
                float? settingFlex = -1;
                float? settingHumidifier = -1;

                // Events are read in log order, so each setting variable ends up holding the value
                // of the last matching event.
                foreach (DeviceEvent evt in session.EventLog)
                {
                    // A pressure change event adds to the time-weighted sum and also becomes the
                    // latest value for its kind.
                    if (evt is PressureChangeEvent)
                    {
                        PressureChangeEvent evtPCE = (PressureChangeEvent)evt;

                        switch (evtPCE.Type)
                        {
                            // ConstantPressure feeds the CPAP figures, TargetPressure the EPAP
                            // figures and TherapeuticPressure the IPAP figures. These same
                            // pairings are used in the Synchrony summary below.
                            case PressureChangeEventType.ConstantPressure:
                                cpapSetting = evtPCE.Value;
                                cpapInSeconds += evtPCE.Duration;
                                cpapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;
                            case PressureChangeEventType.TargetPressure:
                                epapSetting = evtPCE.Value;
                                epapInSeconds += evtPCE.Duration;
                                epapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;
                            case PressureChangeEventType.TherapeuticPressure:
                                ipapSetting = evtPCE.Value;
                                ipapInSeconds += evtPCE.Duration;
                                ipapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;
                        }
                    }
                    else if (evt is SettingsChangeEvent)
                    {
                        // A settings change only updates the last-known value. It adds no
                        // duration, so it affects an average only through the fallback when no
                        // pressure event of that kind carried a duration.
                        SettingsChangeEvent evtSCE = (SettingsChangeEvent)evt;

                        switch (evtSCE.Type)
                        {
                            case SettingsChangeEventType.SetCPAPPressure:
                                cpapSetting = evtSCE.Value;
                                break;
 
                            case SettingsChangeEventType.SetTargetPressure:
                                epapSetting = evtSCE.Value;
                                break;

                            case SettingsChangeEventType.SetTherapeuticPressure:
                                ipapSetting = evtSCE.Value;
                                break;

                            case SettingsChangeEventType.SetMaximumPressure:
                                settingMaxAPAP = evtSCE.Value;
                                break;

                            case SettingsChangeEventType.SetMinimumPressure:
                                settingMinAPAP = evtSCE.Value;
                                break;

                            // The rise time setting is what ends up in LastFlexSetting.
                            case SettingsChangeEventType.SetRiseTimeShowTime:
                                settingFlex = evtSCE.Value;
                                break;

                            // After the loop, the humidifier value is cast to uint, which drops
                            // any fraction.
                            case SettingsChangeEventType.SetHumidifierSetting:
                                settingHumidifier = evtSCE.Value;
                                break;
                        }
                    }
                }

                // update AverageCPAP
                if (cpapInSeconds > TimeSpan.Zero)
                    stats.AvgCpap = cpapTimeXsetting / (float)cpapInSeconds.TotalSeconds;
                else if (cpapSetting >= 0)
                    stats.AvgCpap = cpapSetting.Value;

                // update AverageEPAP
                if (epapInSeconds > TimeSpan.Zero)
                    stats.AvgEpap = epapTimeXsetting / (float)epapInSeconds.TotalSeconds;
                else if (epapSetting >= 0)
                    stats.AvgEpap = epapSetting.Value;

                // update AverageIPAP
                if (ipapInSeconds > TimeSpan.Zero)
                    stats.AvgIpap = ipapTimeXsetting / (float)ipapInSeconds.TotalSeconds;
                else if (ipapSetting >= 0)
                    stats.AvgIpap = ipapSetting.Value;

                // update MaximumAPAPSetting
                if (settingMaxAPAP >= 0)
                    stats.OverallMaxAPAPsetting = settingMaxAPAP.Value;

                // update MinimumAPAPSetting
                if (settingMinAPAP >= 0)
                    stats.OverallMinAPAPsetting = settingMinAPAP.Value;

                // update HumidifierSetting
                if (settingHumidifier >= 0)
                    stats.LastHumidifierSetting = (uint)settingHumidifier.Value;

                // update FlexSetting
                if (settingFlex >= 0)
                    stats.LastFlexSetting = settingFlex.Value;

                // update LastCPAPpressure
                stats.LastCPAPpressure = cpapSetting.Value;

                // update LastIPAPpressure
                stats.LastIPAPpressure = ipapSetting.Value;

                // update LastEPAPpressure
                stats.LastEPAPpressure = epapSetting.Value;

                // Add/Update Session Results
                session.AddStatistics(stats);
            }
        }

        /// <summary>
        /// Generate minute ventilation for ventilator sessions.
        /// </summary>
        /// <param name="therapySessions"></param>
        public static void GenerateMinuteVentForVentilator(TherapySessions therapySessions)
        {
            // Computes the time-weighted average of ExhaledMinuteVentilation flow events for each
            // session. The result is written into the summary the session already has, instead of
            // a new one being created.
            foreach (TherapySession session in therapySessions)
            {
                // Accumulated duration and duration×value sum. For example, 600 s at 6.0 plus 300
                // s at 9.0 gives 7200 / 900 = 8.0.
                TimeSpan minuteVentInSeconds = TimeSpan.Zero;
                float minuteVentTimeXsetting = 0;

                foreach (DeviceEvent evt in session.EventLog)
                {
                    if (evt is FlowEvent)
                    {
                        FlowEvent evtF = (FlowEvent)evt;

                        switch (evtF.Type)
                        {
                            // Other flow event types are ignored here.
                            case FlowEventType.ExhaledMinuteVentilation:
                                minuteVentInSeconds += evtF.Duration;
                                minuteVentTimeXsetting += (float)(evtF.Duration.TotalSeconds * evtF.Value);
                                break;
                        }
                    }
                }

                // Update AverageMV
                if (minuteVentInSeconds > TimeSpan.Zero)
                {
                    // The session's TherapyDeviceSummary must already be a VentilatorTrendSummary:
                    // the as cast gives null for any other type. Sessions with no
                    // minute-ventilation duration are never touched.
                    VentilatorTrendSummary tStats = session.TherapyDeviceSummary as VentilatorTrendSummary;
                    tStats.AvgMinuteVent = minuteVentTimeXsetting / (float)minuteVentInSeconds.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Generate session trend summaries for the Synchrony and BiLevel.
        /// </summary>
        /// <param name="therapySessions"></param>
        public static void GenerateSynchronyTrendSummaries(TherapySessions therapySessions)
        {
            // Same pattern as the classic summary, extended with flow-based averages and
            // therapy-event alarm counts. A new SynchronyTrendSummary is built and attached to
            // each session.
            foreach (TherapySession session in therapySessions)
            {
                // Initialize new stats object
                SynchronyTrendSummary stats = new SynchronyTrendSummary(session.TherapyMode);

                // One duration total per averaged metric. A zero total makes that metric fall back
                // to its last seen value.
                TimeSpan respRateInSeconds = TimeSpan.Zero;
                TimeSpan cpapInSeconds = TimeSpan.Zero;
                TimeSpan epapInSeconds = TimeSpan.Zero;
                TimeSpan ipapInSeconds = TimeSpan.Zero;
                TimeSpan expTidalVolInSeconds = TimeSpan.Zero;
                TimeSpan peakFlowInSeconds = TimeSpan.Zero;
                TimeSpan tbrInSeconds = TimeSpan.Zero;
                TimeSpan mvInSeconds = TimeSpan.Zero;

                // Duration×value sums, divided by the matching duration total after the loop to
                // get each time-weighted average.
                float respRateTimeXsetting = 0;
                float cpapTimeXsetting = 0;
                float epapTimeXsetting = 0;
                float ipapTimeXsetting = 0;
                float expTidalVolTimeXsetting = 0;
                float peakFlowTimeXsetting = 0;
                float tbrTimeXsetting = 0;
                float mvTimeXsetting = 0;
                // -1 marks a value never seen. As in the classic summary, an average with no
                // gathered duration takes the last seen value only if it is >= 0, and otherwise
                // stays unset.
                float? respRateSetting = -1;
                float? cpapSetting = -1;
                float? epapSetting = -1;
                float? ipapSetting = -1;
                float? expTidalVolSetting = -1;
                float? peakFlowSetting = -1;
                float? tbrSetting = -1;
                float? mvSetting = -1;
                // Alarm counters start at zero and are always written to the summary, so a session
                // with no alarms reports 0 and not an unset value.
                uint sessionApneaAlarms = 0;
                uint sessionHighPressureOutAlarms = 0;
                uint sessionLowMinuteVentAlarms = 0;
                uint sessionLowPressureOutAlarms = 0;
                uint sessionLowPressureSupportAlarms = 0;
                uint sessionLowTidalVolAlarms = 0;
                uint sessionDisconnectAlarms = 0;

                foreach (DeviceEvent evt in session.EventLog)
                {

                    if (evt is PressureChangeEvent)
                    {
                        PressureChangeEvent evtPCE = (PressureChangeEvent)evt;

                        switch (evtPCE.Type)
                        {
                            // The pressure pairings match the classic summary: ConstantPressure to
                            // CPAP, TargetPressure to EPAP, TherapeuticPressure to IPAP.
                            case PressureChangeEventType.ConstantPressure:
                                cpapSetting = evtPCE.Value;
                                cpapInSeconds += evtPCE.Duration;
                                cpapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;

                            case PressureChangeEventType.TargetPressure:
                                epapSetting = evtPCE.Value;
                                epapInSeconds += evtPCE.Duration;
                                epapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;

                            case PressureChangeEventType.TherapeuticPressure:
                                ipapSetting = evtPCE.Value;
                                ipapInSeconds += evtPCE.Duration;
                                ipapTimeXsetting += (float)(evtPCE.Duration.TotalSeconds * evtPCE.Value);
                                break;
                        }
                    }
                    else if (evt is FlowEvent)
                    {
                        // Each flow type feeds its own average. BreathRate becomes the breath rate
                        // and TriggeredBreath the triggered-breath average. Flow types not listed
                        // are ignored.
                        FlowEvent evtFCE = (FlowEvent)evt;

                        switch (evtFCE.Type)
                        {
                            case FlowEventType.BreathRate:
                                respRateSetting = evtFCE.Value;
                                respRateInSeconds += evtFCE.Duration;
                                respRateTimeXsetting += (float)(evtFCE.Duration.TotalSeconds * evtFCE.Value);
                                break;

                            case FlowEventType.ExhaledTidalVolume:
                                expTidalVolSetting = evtFCE.Value;
                                expTidalVolInSeconds += evtFCE.Duration;
                                expTidalVolTimeXsetting += (float)(evtFCE.Duration.TotalSeconds * evtFCE.Value);
                                break;

                            case FlowEventType.PeakFlow:
                                peakFlowSetting = evtFCE.Value;
                                peakFlowInSeconds += evtFCE.Duration;
                                peakFlowTimeXsetting += (float)(evtFCE.Duration.TotalSeconds * evtFCE.Value);
                                break;

                            case FlowEventType.TriggeredBreath:
                                tbrSetting = evtFCE.Value;
                                tbrInSeconds += evtFCE.Duration;
                                tbrTimeXsetting += (float)(evtFCE.Duration.TotalSeconds * evtFCE.Value);
                                break;

                            case FlowEventType.ExhaledMinuteVentilation:
                                mvSetting = evtFCE.Value;
                                mvInSeconds += evtFCE.Duration;
                                mvTimeXsetting += (float)(evtFCE.Duration.TotalSeconds * evtFCE.Value);
                                break;
                        }
                    }
                    else if (evt is TherapyEvent)
                    {
                        // Each therapy event adds the magnitude of its Value, converted to uint,
                        // to one counter, so an event with Value 2 counts as two alarms.
                        TherapyEvent evtTE = (TherapyEvent)evt;

                        switch (evtTE.Type)
                        {
                            case TherapyEventType.Apnea:
                                sessionApneaAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            // ExhaledMVHigh increments the counter that is written to
                            // HighPressureOutCount, and LowLeak further down the one written to
                            // PatientDisconnectCount. Keep these pairings in mind when changing
                            // either side.
                            case TherapyEventType.ExhaledMVHigh:
                                sessionHighPressureOutAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            case TherapyEventType.ExhaledMVLow:
                                sessionLowMinuteVentAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            case TherapyEventType.PressureLow:
                                sessionLowPressureOutAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            case TherapyEventType.PressureSupportLow:
                                sessionLowPressureSupportAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            case TherapyEventType.ExhaledTidalVolumeLow:
                                sessionLowTidalVolAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                            case TherapyEventType.LowLeak:
                                sessionDisconnectAlarms += Convert.ToUInt32(Math.Abs(evtTE.Value));
                                break;
                        }
                    }
                }

                // update AverageRespRate
                if (respRateInSeconds > TimeSpan.Zero)
                    stats.AvgBreathRate = respRateTimeXsetting / (float)respRateInSeconds.TotalSeconds;
                else if (respRateSetting >= 0)
                    stats.AvgBreathRate = respRateSetting.Value;

                // update AverageCPAP
                if (cpapInSeconds > TimeSpan.Zero)
                    stats.AvgCPAP = cpapTimeXsetting / (float)cpapInSeconds.TotalSeconds;
                else if (cpapSetting >= 0)
                    stats.AvgCPAP = cpapSetting.Value;

                // update AverageEPAP
                if (epapInSeconds > TimeSpan.Zero)
                    stats.AvgEPAP = epapTimeXsetting / (float)epapInSeconds.TotalSeconds;
                else if (epapSetting >= 0)
                    stats.AvgEPAP = epapSetting.Value;

                // update AverageIPAP
                if (ipapInSeconds > TimeSpan.Zero)
                    stats.AvgIPAP = ipapTimeXsetting / (float)ipapInSeconds.TotalSeconds;
                else if (ipapSetting >= 0)
                    stats.AvgIPAP = ipapSetting.Value;

                // update AverageExpTidalVol
                if (expTidalVolInSeconds > TimeSpan.Zero)
                    stats.AvgExhaledTidal = expTidalVolTimeXsetting / (float)expTidalVolInSeconds.TotalSeconds;
                else if (expTidalVolSetting >= 0)
                    stats.AvgExhaledTidal = expTidalVolSetting.Value;

                // update AveragePeakFlow
                if (peakFlowInSeconds > TimeSpan.Zero)
                    stats.AvgPeakInsFlow = peakFlowTimeXsetting / (float)peakFlowInSeconds.TotalSeconds;
                else if (peakFlowSetting >= 0)
                    stats.AvgPeakInsFlow = peakFlowSetting.Value;

                // update AverageTBR
                if (tbrInSeconds > TimeSpan.Zero)
                    stats.AvgTrigBreath = tbrTimeXsetting / (float)tbrInSeconds.TotalSeconds;
                else if (tbrSetting >= 0)
                    stats.AvgTrigBreath = tbrSetting.Value;

                // update AverageMV
                if (mvInSeconds > TimeSpan.Zero)
                    stats.AvgMinuteVent = mvTimeXsetting / (float)mvInSeconds.TotalSeconds;
                else if (mvSetting >= 0)
                    stats.AvgMinuteVent = mvSetting.Value;

                // update ApneaAlarmCount
                if (sessionApneaAlarms >= 0)
                    stats.ApneaAlarmCount = sessionApneaAlarms;

                // update HighPressureOutAlarmCount
                if (sessionHighPressureOutAlarms >= 0)
                    stats.HighPressureOutCount = sessionHighPressureOutAlarms;

                // update LowMinuteVentAlarmCount
                if (sessionLowMinuteVentAlarms >= 0)
                    stats.LowMinuteVentCount = sessionLowMinuteVentAlarms;

                // update LowPressureOutAlarmCount
                if (sessionLowPressureOutAlarms >= 0)
                    stats.LowPressureOutCount = sessionLowPressureOutAlarms;

                // update LowPressureSupportAlarmCount
                if (sessionLowPressureSupportAlarms >= 0)
                    stats.LowPressureSupportCount = sessionLowPressureSupportAlarms;

                // update LowTidalVolAlarmCount
                if (sessionLowTidalVolAlarms >= 0)
                    stats.LowTidalVolumeCount = sessionLowTidalVolAlarms;

                // update PatientDisconnectAlarmCount
                if (sessionDisconnectAlarms >= 0)
                    stats.PatientDisconnectCount = sessionDisconnectAlarms;

                // Add/Update Session Results
                session.AddStatistics(stats);
            }
        }

        /// <summary>
        /// Creates a new therapy session by converting an episodic session into a duration based session
        /// </summary>
        /// <param name="episodicSession">The episodic session to convert to a duration based session.</param>
        /// <param name="pressurePeriod">The period of pressure data in the session.</param>
        /// <param name="otherPeriod">The period of other data in the episodic session.</param>
        /// <returns>A new therapy session which is session data converted to a duration based session.</returns>
        /// <remarks>In order for events to be converted correctly, you should make sure the event log
        /// is sorted in a decending order of event categories.
        /// That is to say, make sure that the event log is in the more of the following order pressure, settings, and others. </remarks>
        public static TherapySession EpisodicToDurationBasedSession(TherapySession episodicSession, int pressurePeriod, int otherPeriod)
        {
            // The new session takes its header fields from the episodic session but starts with an
            // empty event log, which the loop below fills. The event objects it adds are the
            // episodic session's own instances, and they are changed in place, so the episodic
            // session's events are altered too.
            TherapySession durationSession = new TherapySession(episodicSession.SessionStartTime);
            durationSession.TherapyMode = episodicSession.TherapyMode;
            durationSession.Duration = episodicSession.Duration;
            durationSession.DataSource = episodicSession.DataSource;
            durationSession.StopCondition = episodicSession.StopCondition;
            durationSession.StartCondition = episodicSession.StartCondition;
            durationSession.SessionStatistics = episodicSession.SessionStatistics;
            durationSession.SessionID = episodicSession.SessionID;
            durationSession.DeviceSpecificTherapySessionData = episodicSession.DeviceSpecificTherapySessionData;
            durationSession.PatientConnections = episodicSession.PatientConnections;
            durationSession.HasPeriodicData = episodicSession.HasPeriodicData;
            durationSession.Prescription = episodicSession.Prescription;

            // Per-category lists of open events, meaning the latest event of each type, whose
            // duration can still grow or be closed by a later change. The deferred list gathers
            // therapy and deferred events so that those outside patient connections can be removed
            // at the end.
            List<DeviceEvent> pressureEventsInDurationTherapy = new List<DeviceEvent>();
            List<DeviceEvent> settingsEventsInDurationTherapy = new List<DeviceEvent>();
            List<DeviceEvent> flowEventsInDurationTherapy = new List<DeviceEvent>();
            List<DeviceEvent> stateEventsInDurationTherapy = new List<DeviceEvent>();
            List<DeviceEvent> deferredEventsInDurationTherapy = new List<DeviceEvent>();

            // The log must be ordered as the remarks require, because each event is judged only
            // against the open events seen before it.
            foreach (DeviceEvent originalEvent in episodicSession.EventLog)
            {
                switch (originalEvent.EventType)
                {
                    case DeviceEventCategory.Pressure:
                        MakeEventDurationBased(durationSession, pressureEventsInDurationTherapy, originalEvent, pressurePeriod, otherPeriod);
                        break;
                    
                    // State and therapy events become point events with zero duration.
                    case DeviceEventCategory.State:
                        originalEvent.Duration = TimeSpan.Zero;
                        durationSession.AddEvent(originalEvent);
                        break;

                    case DeviceEventCategory.Settings:
                        MakeEventDurationBased(durationSession, settingsEventsInDurationTherapy, originalEvent, pressurePeriod, otherPeriod);
                        break;

                    case DeviceEventCategory.Flow:
                        MakeEventDurationBased(durationSession, flowEventsInDurationTherapy, originalEvent, pressurePeriod, otherPeriod);
                        break;

                    case DeviceEventCategory.Therapy:
                        originalEvent.Duration = TimeSpan.Zero;
                        durationSession.AddEvent(originalEvent);
                        deferredEventsInDurationTherapy.Add(originalEvent);
                        break;

                    // Deferred events keep their own duration, which is then used to test whether
                    // they lie inside a connection.
                    case DeviceEventCategory.Deferred:
                        durationSession.AddEvent(originalEvent);
                        deferredEventsInDurationTherapy.Add(originalEvent);
                        break;

                    case DeviceEventCategory.State_Change:
                        // Every event in the State_Change category must be a StateChangeEvent, or
                        // this cast throws InvalidCastException.
                        StateChangeEvent scEvent = (StateChangeEvent)originalEvent;

                        bool isPatientDisconnectChange = MakeStateEventDurationBased(durationSession, stateEventsInDurationTherapy, scEvent);

                        // On a disconnect-type change, every open pressure, settings and flow
                        // event is closed at the change time. Pressure and flow starts earlier
                        // than the latest connect are first moved to that connect. Clearing the
                        // lists afterwards makes the next sample of each type open a new event
                        // instead of extending one from before the gap.
                        if (isPatientDisconnectChange)
                        {
                            // This is the last PatientConnect added so far, or zero if none has
                            // been added.
                            TimeSpan relTimeOfConnect = FindRelativeTimeOfConnect(durationSession);

                            ForceEventBookend(pressureEventsInDurationTherapy, durationSession, scEvent.EventRelativeTime, relTimeOfConnect);
                            ForceEventBookend(settingsEventsInDurationTherapy, durationSession, scEvent.EventRelativeTime, relTimeOfConnect);
                            ForceEventBookend(flowEventsInDurationTherapy, durationSession, scEvent.EventRelativeTime, relTimeOfConnect);

                            flowEventsInDurationTherapy.Clear();
                            pressureEventsInDurationTherapy.Clear();
                            settingsEventsInDurationTherapy.Clear();
                        }
                        break;
                }
            }

            // Anything still open after the last event is closed at the end of the session (its
            // Duration). This includes open state events such as an unmatched connect or away-mode
            // start.
            TimeSpan relativeTimeOfConnect = FindRelativeTimeOfConnect(durationSession);

            ForceEventBookend(pressureEventsInDurationTherapy, durationSession, relativeTimeOfConnect);
            ForceEventBookend(settingsEventsInDurationTherapy, durationSession, relativeTimeOfConnect);
            ForceEventBookend(flowEventsInDurationTherapy, durationSession, relativeTimeOfConnect);
            ForceEventBookend(stateEventsInDurationTherapy, durationSession, relativeTimeOfConnect);

            // Therapy and deferred events that do not lie wholly inside some connection interval
            // are removed from the new log. MaskOn events renamed to PatientConnect count as
            // connections here.
            List<StateChangeEvent> patientConnects = GetPatientConnectEvents(durationSession);

            RemoveEventsWhichOccurOutsideOfConnections(patientConnects, deferredEventsInDurationTherapy, durationSession);

            return durationSession;
        }

        /// <summary>
        /// Removes events which occur outside of a patient connection session
        /// </summary>
        /// <param name="patientConnects">A list of current patient connections.</param>
        /// <param name="eventsToAnalyze">The list of current events to analyze.</param>
        /// <param name="durationBasedSession">The new duration based session.</param>
        private static void RemoveEventsWhichOccurOutsideOfConnections(List<StateChangeEvent> patientConnects, List<DeviceEvent> eventsToAnalyze, TherapySession durationBasedSession)
        {
            // An event is kept only when its span from start to start plus duration lies within at
            // least one connect's span, with both ends included. For a connect at 600 s lasting
            // 3000 s (600–3600), an event at 3500 s lasting 200 s ends at 3700 s and is removed.
            // With no connects, every event in the list is removed.
            foreach (DeviceEvent evt in eventsToAnalyze)
            {
                bool shouldRemove = true;

                foreach (StateChangeEvent connect in patientConnects)
                {
                    //Check if this event is inside of a patient connect
                    if (evt.EventRelativeTime >= connect.EventRelativeTime && evt.EventRelativeTime + evt.Duration <= connect.EventRelativeTime + connect.Duration)
                    {
                        shouldRemove = false;
                        break;
                    }
                }

                if (shouldRemove)
                {
                    // Removal acts on the session log, not on the list being iterated, so the
                    // foreach keeps running.
                    durationBasedSession.EventLog.Remove(evt);
                }
            }
        }

        /// <summary>
        /// Gets a patient connect events.
        /// </summary>
        /// <param name="session">The therapy session to use to get the patient connect events.</param>
        /// <returns>A list of all patient connect events.</returns>
        private static List<StateChangeEvent> GetPatientConnectEvents(TherapySession session)
        {
            // Returned in log order, including MaskOn events that were renamed to PatientConnect
            // during conversion.
            List<StateChangeEvent> patientConnects = new List<StateChangeEvent>();

            foreach (DeviceEvent evt in session.EventLog)
            {
                StateChangeEvent sce = evt as StateChangeEvent;
                if (sce != null && sce.Type == StateChangeEventType.PatientConnect)
                {
                    patientConnects.Add(sce);
                }
            }

            return patientConnects;
        }

        /// <summary>
        /// Finds the relative time of connect.
        /// </summary>
        /// <param name="newSession">The new session to find the relative time connect.</param>
        /// <returns>The relative time of connect.</returns>
        private static TimeSpan FindRelativeTimeOfConnect(TherapySession newSession)
        {
            // Scans the whole log and keeps the last PatientConnect it finds, so the result is the
            // most recent connect, or zero when there is none.
            TimeSpan relTimeOfConnect = TimeSpan.Zero;

            foreach (DeviceEvent evt in newSession.EventLog)
            {
                StateChangeEvent sce = evt as StateChangeEvent;
                if (sce != null && sce.Type == StateChangeEventType.PatientConnect)
                {
                    relTimeOfConnect = sce.EventRelativeTime;
                }
            }

            return relTimeOfConnect;
        }

        /// <summary>
        /// Forces an event bookend for the given list of events at the 
        /// given relative time.
        /// </summary>
        /// <param name="events">The events to force the bookend for.</param>
        /// <param name="session">The therapy session to force the event bookend for.</param>
        /// <param name="relativeTime">The relative time to force the event bookend for.</param>
        /// <param name="relTimeOfConnect">The relative time of connect.</param>
        private static void ForceEventBookend(List<DeviceEvent> events, TherapySession session, TimeSpan relativeTime, TimeSpan relTimeOfConnect)
        {
            // Closes each event so that it ends at relativeTime, making its duration relativeTime
            // minus its start. Pressure and flow events that start before the connect time are
            // first moved up to it. Example: connect at 300 s, event at 120 s, bookend at 3600 s,
            // so the start becomes 300 s and the duration 3300 s. Settings events keep their
            // start, and an event starting after relativeTime gets a negative duration.
            DateTime sessionStart = session.SessionStartTime;
            DateTime forcedEventStart = sessionStart + relativeTime;

            foreach (DeviceEvent evt in events)
            {
                if (evt.EventType == DeviceEventCategory.Pressure || evt.EventType == DeviceEventCategory.Flow)
                {
                    if (evt.EventRelativeTime < relTimeOfConnect)
                    {
                        evt.EventRelativeTime = relTimeOfConnect;
                    }
                }

                // Working through the session's DateTime gives the same result as relativeTime -
                // EventRelativeTime.
                evt.Duration = forcedEventStart - (sessionStart + evt.EventRelativeTime);
            }
        }

        /// <summary>
        /// Forces an event bookend for the given list of events at the 
        /// given relative time.
        /// </summary>
        /// <param name="events">The events to force the bookend for.</param>
        /// <param name="session">The therapy session to force the event bookend for.</param>
        /// <param name="relTimeOfConnect">The relative time of connect.</param>
        private static void ForceEventBookend(List<DeviceEvent> events, TherapySession session, TimeSpan relTimeOfConnect)
        {
            // Closes the events at the end of the session: the session's Duration is used as the
            // relative end time.
            ForceEventBookend(events, session, session.Duration, relTimeOfConnect);
        }

        /// <summary>
        /// Makes the state event duration based.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="eventsInDurationTherapy">The events in the duration based therapy.</param>
        /// <param name="scEvent">The sc event.</param>
        /// <returns>If the event signifies a patient change.</returns>
        private static bool MakeStateEventDurationBased(TherapySession session, List<DeviceEvent> eventsInDurationTherapy, StateChangeEvent scEvent)
        {
            // Keeps the open state list and turns state changes into state events with durations.
            // Returns true when the change should close the open pressure, settings and flow
            // events.
            bool isPatientDisconnectChange = false;

            switch (scEvent.Type)
            {
                // These are logged as they arrive and are not opened here, so a later change does
                // not close them through this list.
                case StateChangeEventType.AwayModeStart:
                case StateChangeEventType.PatientConnect:
                    session.AddEvent(scEvent);
                    break;

                // A disconnect closes open entries of type AwayModeStart or Pause at its own time,
                // removes them and reports a disconnect-type change. The disconnect itself is then
                // renamed to AwayModeStart, opened and logged, so it lasts until the next change
                // that closes it.
                case StateChangeEventType.PatientDisconnect:
                    for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                    {
                        StateChangeEvent previousSCEvent = (StateChangeEvent)eventsInDurationTherapy[i];

                        if (previousSCEvent.Type == StateChangeEventType.AwayModeStart)
                        {
                            previousSCEvent.Duration = scEvent.EventRelativeTime - previousSCEvent.EventRelativeTime;
                            eventsInDurationTherapy.RemoveAt(i);
                            isPatientDisconnectChange = true;
                        }
                        else if (previousSCEvent.Type == StateChangeEventType.Pause)
                        {
                            previousSCEvent.Duration = scEvent.EventRelativeTime - previousSCEvent.EventRelativeTime;
                            eventsInDurationTherapy.RemoveAt(i);
                            isPatientDisconnectChange = true;
                        }
                    }

                    // The renaming changes the shared event object, so the log records it as an
                    // away-mode start.
                    scEvent.Type = StateChangeEventType.AwayModeStart;
                    eventsInDurationTherapy.Add(scEvent);
                    session.AddEvent(scEvent);
                    break;

                // Open entries are closed at this event's time, in order, until the first entry
                // whose type is none of AwayModeStart, PatientConnect or Startup. From that entry
                // on nothing more is closed. The list is cleared only if no such entry was found.
                // Meeting an AwayModeStart or PatientConnect entry reports a disconnect-type
                // change.
                case StateChangeEventType.AwayModeEnd:
                    {
                        bool shouldRemove = true;

                        for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                        {
                            StateChangeEvent prevEvent = (StateChangeEvent)eventsInDurationTherapy[i];

                            if (prevEvent.Type == StateChangeEventType.AwayModeStart ||
                                prevEvent.Type == StateChangeEventType.PatientConnect)
                            {
                                isPatientDisconnectChange = true;
                            }
                            else if (prevEvent.Type != StateChangeEventType.Startup)
                            {
                                shouldRemove = false;
                            }

                            if (shouldRemove)
                            {
                                prevEvent.Duration = scEvent.EventRelativeTime - prevEvent.EventRelativeTime;
                            }
                        }

                        if (shouldRemove)
                        {
                            eventsInDurationTherapy.Clear();
                        }
                    }
                    break;

                // The first open PatientConnect is closed at this time and removed. A MaskOn is
                // then renamed to PatientConnect, opened and logged, so mask-on spans become the
                // connect spans used for filtering. A MaskOff is not logged itself but reports a
                // disconnect-type change.
                case StateChangeEventType.MaskOff:
                case StateChangeEventType.MaskOn:
                    for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                    {
                        StateChangeEvent prevSCEvent = (StateChangeEvent)eventsInDurationTherapy[i];

                        if (prevSCEvent.Type == StateChangeEventType.PatientConnect)
                        {
                            prevSCEvent.Duration = scEvent.EventRelativeTime - prevSCEvent.EventRelativeTime;
                            eventsInDurationTherapy.RemoveAt(i);
                            break;
                        }
                    }

                    if (scEvent.Type == StateChangeEventType.MaskOn)
                    {
                        scEvent.Type = StateChangeEventType.PatientConnect;
                        eventsInDurationTherapy.Add(scEvent);
                        session.AddEvent(scEvent);
                    }
                    else
                    {
                        isPatientDisconnectChange = true;
                    }
                    break;

                // The first open Startup entry is closed at this time. A Pause is renamed to
                // Startup, opened and logged, and a Resume is not logged. Example: Pause at 1000 s
                // and Resume at 1300 s give a Startup-typed event at 1000 s lasting 300 s.
                case StateChangeEventType.Pause:
                case StateChangeEventType.Resume:
                    for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                    {
                        StateChangeEvent prevSCEvent = (StateChangeEvent)eventsInDurationTherapy[i];

                        if (prevSCEvent.Type == StateChangeEventType.Startup)
                        {
                            prevSCEvent.Duration = scEvent.EventRelativeTime - prevSCEvent.EventRelativeTime;
                            eventsInDurationTherapy.RemoveAt(i);
                            break;
                        }
                    }

                    if (scEvent.Type == StateChangeEventType.Pause)
                    {
                        scEvent.Type = StateChangeEventType.Startup;
                        eventsInDurationTherapy.Add(scEvent);
                        session.AddEvent(scEvent);
                    }

                    break;
            }

            return isPatientDisconnectChange;
        }

        /// <summary>
        /// Makes the event duration based.
        /// </summary>
        /// <param name="session">The session for the event to be made durationbased.</param>
        /// <param name="eventsInDurationTherapy">The events already added to the duration based therapy session.</param>
        /// <param name="devEvent">The event to make duration based.</param>
        private static void MakeEventDurationBased(TherapySession session, List<DeviceEvent> eventsInDurationTherapy, DeviceEvent devEvent, int pressurePeriod, int otherPeriod)
        {
            // A pressure or flow sample has its start moved back by one period and its duration
            // lengthened by that period, so it covers the interval ending at its original time. It
            // is then merged with the open event of the same type: a changed value closes the old
            // event at the new start, while an equal value extends the old event and drops the new
            // sample from the log. Settings events are not shifted.
            bool shouldAdd = false;

            if (devEvent.EventType == DeviceEventCategory.Pressure)
            {
                PressureChangeEvent pcEvent = (PressureChangeEvent)devEvent;

                // Example: a sample at 20 s with a 60 s period moves to -40 s, so the period
                // shrinks to 60 + (-40) = 20 s and the start is clamped to 0, keeping every event
                // at or after the session start.
                pcEvent.EventRelativeTime -= TimeSpan.FromSeconds(pressurePeriod);
                if (pcEvent.EventRelativeTime < TimeSpan.Zero)
                {
                    pressurePeriod += (int)pcEvent.EventRelativeTime.TotalSeconds;
                    pcEvent.EventRelativeTime = TimeSpan.Zero;
                }

                pcEvent.Duration += TimeSpan.FromSeconds(pressurePeriod);

                // Only the first open event of the same Type is looked at, and the method returns
                // right after handling it. The cast is valid because the caller passes the list
                // that holds only pressure events.
                for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                {
                    PressureChangeEvent prevEvent = (PressureChangeEvent)eventsInDurationTherapy[i];

                    if (prevEvent.Type == pcEvent.Type)
                    {
                        // Pressure values are compared here, Setting values for settings events
                        // and Value for flow events.
                        if (prevEvent.Pressure != pcEvent.Pressure)
                        {
                            TimeSpan duration = pcEvent.EventRelativeTime - prevEvent.EventRelativeTime;

                            // After the shift, the new start can fall before the open event's
                            // start. In that case the new event is moved forward to the old start
                            // and the old event gets zero duration. Example: old at 100 s, new at
                            // 90 s, so the difference is -10, the new start becomes 100 s and the
                            // old duration 0.
                            if (duration < TimeSpan.Zero)
                            {
                                pcEvent.EventRelativeTime -= duration;
                                duration = TimeSpan.Zero;
                            }

                            prevEvent.Duration = duration;
                            eventsInDurationTherapy.RemoveAt(i);
                            eventsInDurationTherapy.Add(pcEvent);
                            session.AddEvent(pcEvent);
                        }
                        else
                        {
                            // An equal value extends the open event by the period only. For
                            // example, an event at 0 s lasting 60 s, followed by a repeat sample
                            // with a 60 s period, now lasts 120 s.
                            prevEvent.Duration += TimeSpan.FromSeconds(pressurePeriod);
                        }

                        return;
                    }
                }

                // No open event of this type exists yet, so this sample opens one and is logged
                // below.
                shouldAdd = true;
            }
            else if (devEvent.EventType == DeviceEventCategory.Settings)
            {
                // Settings events keep their original time and duration. A repeated equal setting
                // is simply dropped, with nothing extended, so the open setting's length is fixed
                // only when it is closed by a change, a disconnect or the session end.
                SettingsChangeEvent scEvent = (SettingsChangeEvent)devEvent;

                for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                {
                    SettingsChangeEvent previousSCEvent = (SettingsChangeEvent)eventsInDurationTherapy[i];

                    if (previousSCEvent.Type == scEvent.Type)
                    {
                        if (previousSCEvent.Setting != scEvent.Setting)
                        {
                            TimeSpan duration = scEvent.EventRelativeTime - previousSCEvent.EventRelativeTime;

                            if (duration < TimeSpan.Zero)
                            {
                                scEvent.EventRelativeTime -= duration;
                                duration = TimeSpan.Zero;
                            }

                            previousSCEvent.Duration = duration;
                            eventsInDurationTherapy.RemoveAt(i);
                            eventsInDurationTherapy.Add(scEvent);
                            session.AddEvent(scEvent);
                        }

                        return;
                    }
                }

                shouldAdd = true;
            }
            else if (devEvent.EventType == DeviceEventCategory.Flow)
            {
                FlowEvent flEvent = (FlowEvent)devEvent;

                // Flow samples use otherPeriod in the same way that pressure samples use
                // pressurePeriod, including the clamp at zero.
                flEvent.EventRelativeTime -= TimeSpan.FromSeconds(otherPeriod);

                if (flEvent.EventRelativeTime < TimeSpan.Zero)
                {
                    otherPeriod += (int)flEvent.EventRelativeTime.TotalSeconds;

                    flEvent.EventRelativeTime = TimeSpan.Zero;
                }

                flEvent.Duration += TimeSpan.FromSeconds(otherPeriod);

                for (int i = 0; i < eventsInDurationTherapy.Count; ++i)
                {
                    FlowEvent prevFlowEvent = (FlowEvent)eventsInDurationTherapy[i];

                    if (prevFlowEvent.Type == flEvent.Type)
                    {
                        if (prevFlowEvent.Value != flEvent.Value)
                        {
                            TimeSpan duration = flEvent.EventRelativeTime - prevFlowEvent.EventRelativeTime;

                            if (duration < TimeSpan.Zero)
                            {
                                flEvent.EventRelativeTime -= duration;
                                duration = TimeSpan.Zero;
                            }

                            prevFlowEvent.Duration = duration;
                            eventsInDurationTherapy.RemoveAt(i);
                            eventsInDurationTherapy.Add(flEvent);
                            session.AddEvent(flEvent);
                        }
                        else
                        {
                            prevFlowEvent.Duration += TimeSpan.FromSeconds(otherPeriod);
                        }

                        return;
                    }
                }

                shouldAdd = true;
            }

            // Only the first sample of a type reaches this point. Each later sample either
            // returned early after extending the open event or was logged when it replaced it.
            if (shouldAdd)
            {
                eventsInDurationTherapy.Add(devEvent);
                session.AddEvent(devEvent);
            }
        }

        /// <summary>
        /// Finds the and update histogram counter.
        /// </summary>
        /// <param name="histogram">The histogram to find and update the counter for.</param>
        /// <param name="counterType">Type of the counter.</param>
        /// <param name="spO2">The sp O2 level to use to find and update the counter.</param>
        /// <param name="incrementBy">The number to increment by.</param>
        public static void FindAndUpdateHistogramCounter(OximetryHistogram histogram, HistogramCounterTypes counterType, int spO2, uint incrementBy)
        {
            // Looks for the histogram level equal to spO2 by linear search, creating it when
            // missing, then increments the counter of counterType at that level by incrementBy.
            // Example: level 93 is missing, so it is created with a Duration counter at 0, which
            // is then found and raised to 1 by an increment of 1.
            HistogramCountersAtO2SaturationLevel countersAtLevel = null;

            foreach (HistogramCountersAtO2SaturationLevel existingCounters in histogram)
            {
                if (existingCounters.O2SaturationLevel == spO2)
                {
                    countersAtLevel = existingCounters;
                    break;
                }
            }

            if (countersAtLevel == null)
            {
                countersAtLevel = new HistogramCountersAtO2SaturationLevel(spO2);
                // The counter added here is the one the lookup below should find, so a new level
                // does not receive a second counter of the same type.
                countersAtLevel.Add(new HistogramCounterStatistic(counterType, 0));
                histogram.Add(countersAtLevel);
            }

            HistogramCounterStatistic counter = countersAtLevel.FindCounterInHistogram(counterType);

            if (counter == null)
            {
                counter = new HistogramCounterStatistic(counterType, 0);
                countersAtLevel.Add(counter);
            }

            // StatValue keeps growing with every call, so repeated integration of the same data
            // counts it again.
            counter.StatValue += incrementBy;
        }

        /// <summary>
        /// Processes the heart rate data for the renderer.
        /// </summary>
        /// <param name="channel">The channel to process for the heart rate data.</param>
        /// <param name="session">The session to process for the heart rate data.</param>
        private static void ProcessHeartRateData(PeriodicChannel channel, TherapySession session)
        {
            // Maximum and minimum start swapped (maximum at the bottom of the channel range,
            // minimum at the top), so the first valid sample replaces both.
            long maxPulseRate = channel.ChannelInfo.MinOfRange;
            long minPulseRate = channel.ChannelInfo.MaxOfRange;
            int runningPulseTotal = 0;
            int runningPulseCount = 0;

            foreach (KeyValuePair<DateTime, PeriodicWavelet> kvp in channel.WaveLets)
            {
                PeriodicWavelet wavelet = kvp.Value;

                for (int i = 0; i < wavelet.PeriodicData.Count; ++i)
                {
                    // Samples are read as bytes. Values 254 and 255 are skipped, and so are
                    // samples whose timestamp lies outside every patient connection of the
                    // session.
                    byte PulseRate = (byte)wavelet.PeriodicData[i];
                    // Each sample's time is the wavelet start plus the period times its index.
                    // Example: with a 1000 ms period, index 5 is 5 seconds after the start.
                    DateTime timeStamp = wavelet.Start + TimeSpan.FromMilliseconds(channel.ChannelInfo.PeriodInMilliseconds * i);

                    if (PulseRate < 255 && PulseRate != 254 && session.FindConnection(timeStamp) != null)
                    {
                        runningPulseTotal += PulseRate;
                        runningPulseCount += 1;

                        if (PulseRate > maxPulseRate)
                        {
                            maxPulseRate = PulseRate;
                        }

                        if (PulseRate < minPulseRate)
                        {
                            minPulseRate = PulseRate;
                        }
                    }
                }
            }

            // The existing oximetry summary is reused when the session has one. Otherwise a new
            // one is created and attached first, so the statistics below always have a target.
            OximetrySummary os = session.OximetrySummary;

            if (os == null)
            {
                os = new OximetrySummary();
                session.AddStatistics(os);
            }

            // With no valid samples, the maximum, minimum and average are all set to -1.
            if (runningPulseCount == 0)
            {
                os.SetStatistic(MMAPTypes.PulseRateMax, -1);
                os.SetStatistic(MMAPTypes.PulseRateMin, -1);
                os.SetStatistic(MMAPTypes.PulseRateAvg, -1);
            }
            else
            {
                os.SetStatistic(MMAPTypes.PulseRateMax, maxPulseRate);
                os.SetStatistic(MMAPTypes.PulseRateMin, minPulseRate);
                // Float division keeps the fraction: samples 60, 62 and 63 give 185 / 3 ≈ 61.67.
                os.SetStatistic(MMAPTypes.PulseRateAvg, (float)runningPulseTotal / runningPulseCount);
            }
        }

        /// <summary>
        /// Processes the Oxygen data for the renderer.
        /// </summary>
        /// <param name="channel">The channel to process for the Oxygen data.</param>
        /// <param name="session">The session to process for the Oxygen data.</param>
        private static void ProcessO2Data(PeriodicChannel channel, TherapySession session)
        {
            // SpO2 statistics are gathered only from samples inside patient connections. Values
            // above 100 count toward the in-session total but are then taken back out as invalid.
            long maxO2 = channel.ChannelInfo.MinOfRange;
            long minO2 = channel.ChannelInfo.MaxOfRange;
            int runningO2Total = 0;
            int runningO2Count = 0;
            int runningInvalidCount = 0;
            TimeSpan timeBelow90 = TimeSpan.Zero;

            // One detection object is reused throughout. It is reset on every entry into and exit
            // from a connection, so desaturations never carry over a gap between connections.
            SleepwareDesaturationAlgorithm algo = new SleepwareDesaturationAlgorithm();
            List<SpO2DesaturationEvent> desaturations = new List<SpO2DesaturationEvent>();
            // The existing histogram is reused when the session has one, so counters build on any
            // already present.
            OximetryHistogram histogram = session.OximetryHistogram;

            if (histogram == null)
            {
                histogram = new OximetryHistogram(session.SessionStartTime);
                session.AddStatistics(histogram);
            }

            foreach (KeyValuePair<DateTime, PeriodicWavelet> kvp in channel.WaveLets)
            {
                PeriodicWavelet wavelet = kvp.Value;
                // Reset at the start of each wavelet, so a wavelet that begins inside a connection
                // resets the algorithm on its first sample.
                bool wasInSession = false;

                for (int i = 0; i < wavelet.PeriodicData.Count; ++i)
                {
                    byte spo2 = (byte)wavelet.PeriodicData[i];
                    DateTime timeStamp = wavelet.Start + TimeSpan.FromMilliseconds(channel.ChannelInfo.PeriodInMilliseconds * i);
                    bool isInSession = (session.FindConnection(timeStamp) != null);

                    if (isInSession)
                    {
                        // Every in-session sample is counted, including invalid ones above 100.
                        // runningInvalidCount is subtracted later to get the valid count.
                        runningO2Count += 1;

                        if (!wasInSession)
                        {
                            //We were not in a session before, reset the detection algorithm
                            algo.Reset(timeStamp);
                        }

                        // The algorithm receives every in-session sample, including those above
                        // 100 that the statistics below skip.
                        algo.ProcessSpO2(spo2);

                        if (spo2 <= 100)
                        {
                            runningO2Total += spo2;

                            if (spo2 > maxO2)
                            {
                                maxO2 = spo2;
                            }

                            if (spo2 < minO2)
                            {
                                minO2 = spo2;
                            }

                            // Each sample at or below 88 adds one period to the time written as
                            // DurationBelow90. Example: 30 such samples at 1000 ms add 30 seconds.
                            if (spo2 <= 88)
                            {
                                timeBelow90 += TimeSpan.FromMilliseconds(channel.ChannelInfo.PeriodInMilliseconds);
                            }

                            // The histogram's Duration counter grows by the period in whole
                            // seconds, using integer division: 1000 ms adds 1, 1500 ms adds 1, and
                            // a period under 1000 ms adds 0.
                            FindAndUpdateHistogramCounter(histogram, HistogramCounterTypes.Duration, spo2, channel.ChannelInfo.PeriodInMilliseconds / 1000);
                        }
                        else
                        {
                            runningInvalidCount += 1;
                        }
                    }
                    else
                    {
                        // On leaving a connection, the desaturations found so far are collected
                        // before the reset clears them.
                        if (wasInSession)
                        {
                            if (algo.SpO2DesaturationEvents != null)
                            {
                                desaturations.AddRange(algo.SpO2DesaturationEvents);
                            }

                            //We are now leaving a session, reset the detection algorithm.
                            algo.Reset(timeStamp);
                        }
                    }

                    wasInSession = isInSession;
                }

                // A wavelet that ends while still inside a connection has its pending
                // desaturations collected here. Because the next wavelet resets the algorithm on
                // its first sample, a desaturation spanning two wavelets is cut at the boundary.
                if (wasInSession && algo.SpO2DesaturationEvents != null)
                {
                    desaturations.AddRange(algo.SpO2DesaturationEvents);
                }
            }

            OximetrySummary os = session.OximetrySummary;

            if (os == null)
            {
                os = new OximetrySummary();
                session.AddStatistics(os);
            }

            // The total desaturation count is stored under Desat4PerHourIndex, while the per-hour
            // rate goes to O2DesatIndex below.
            os.SetStatistic(TimeAtTypes.DurationBelow90, timeBelow90);
            os.SetStatistic(CounterTypes.Desat4PerHourIndex, (uint)desaturations.Count);

            // Valid samples are the in-session samples minus the invalid ones. With none, the four
            // values are set to -1, which also avoids dividing by zero hours.
            if ((runningO2Count - runningInvalidCount) == 0)
            {
                os.SetStatistic(MMAPTypes.Spo2Max, -1);
                os.SetStatistic(MMAPTypes.Spo2Min, -1);
                os.SetStatistic(MMAPTypes.Spo2Avg, -1);
                os.SetStatistic(MMAPTypes.O2DesatIndex, -1);
            }
            else
            {
                os.SetStatistic(MMAPTypes.Spo2Max, maxO2);
                os.SetStatistic(MMAPTypes.Spo2Min, minO2);
                os.SetStatistic(MMAPTypes.Spo2Avg, (float)runningO2Total / (runningO2Count - runningInvalidCount));

                // Hours are based on valid samples only. Example: 7200 valid samples at 1000 ms
                // give 2 hours, so 10 desaturations give an index of 5 per hour.
                float hours = ((runningO2Count - runningInvalidCount) * channel.ChannelInfo.PeriodInMilliseconds) / 3600000F;
                os.SetStatistic(MMAPTypes.O2DesatIndex, desaturations.Count / hours);
            }

            if (desaturations.Count > 0)
            {
                foreach (SpO2DesaturationEvent desat in desaturations)
                {
                    // Each desaturation becomes a duration-based therapy event whose time is
                    // measured from the session start. The log is then stable-sorted, so appended
                    // events take their place in time order while equal keys keep their order.
                    session.EventLog.Add(new DurationBasedTherapyEvent(DurationBasedTherapyEventType.SPO2Desat, desat.StartTime - session.SessionStartTime, desat.Duration));
                }

                //Re-sort the list in case the items in the list were inserterd out of order.
                session.EventLog.StableSort();
            }
        }

        /// <summary>
        /// Integrates the waveform data into the PantienTherapyDeviceData object. It seems like the relative time
        /// in the PeriodWavelet data is relative to each session, and not relative to the beginning of the DRD as
        /// is expected by PatientTherapyDeviceData.FindSession().  The point of having a channel set per session I
        /// suppose was to make it easier to find the channels for a certain session, so if we wanted to follow that
        /// paradigm, we would want to make DateTimes in the Periodic EventData also relative to their session, so that 
        /// finding matching sessions based on time would be easier.
        /// </summary>
        /// <param name="ptd">The pantient theray device data to integrate into.</param>
        public static void IntegrateWaveformDataIntoPTDSessions(PatientTherapyDeviceData ptd)
        {
            // Does nothing when ptd or its channel sets are null. Each channel set's key is passed
            // to FindSession, and a set with no matching session is skipped.
            if (ptd != null && ptd.ChannelSets != null)
            {
                foreach (KeyValuePair<uint, List<Channel>> kvp in ptd.ChannelSets)
                {
                    TherapySession session = ptd.FindSession(kvp.Key);

                    if (session != null)
                    {
                        foreach (Channel channel in kvp.Value)
                        {
                            // Only periodic channels are processed, and of those only the
                            // pulse-rate and SpO2 types; every other channel is ignored.
                            PeriodicChannel pChannel = channel as PeriodicChannel;

                            if (pChannel != null)
                            {
                                if (pChannel.ChannelInfo.ChannelType == PeriodicChannelTypes.EventPulseRateChannel)
                                {
                                    ProcessHeartRateData(pChannel, session);
                                }
                                else if (pChannel.ChannelInfo.ChannelType == PeriodicChannelTypes.EventSPO2Channel)
                                {
                                    ProcessO2Data(pChannel, session);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

}
