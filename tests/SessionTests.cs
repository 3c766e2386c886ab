/*
 * Exercises TherapyDeviceDataFactory on whole sessions: merging device data, building classic,
 * Synchrony and ventilator trend summaries from event logs, and turning an episodic session into a
 * duration-based one. The helpers build an eight-hour CPAP session at Night and attach events
 * whose Duration is set through Lasting. Each average checked below is therefore a mean of event
 * values weighted by those durations. The Synchrony test calls classic summary generation first,
 * then checks that only the Synchrony summary remains in SessionStatistics.
 */
using System;
using System.Linq;
using Xunit;
using Zentevik.Obtedex.TherapyDataContainers.Base;
using Zentevik.Obtedex.TherapyDataContainers.PTD;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Events;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary;
using Zentevik.Obtedex.TherapyParsing.Common.Decoders;

namespace Zentevik.Obtedex.TherapyParsing.Common.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Common start time; each session and event offset below is measured from it.
        /// </summary>
        private static readonly DateTime Night = new DateTime(2026, 1, 1, 22, 0, 0);

        private static TherapySession Session(DateTime start, double hours, TherapyMode mode)
        {
            TherapySession session = new TherapySession(start);
            session.Duration = TimeSpan.FromHours(hours);
            session.TherapyMode = mode;
            return session;
        }

        /// <summary>
        /// Events go straight into EventLog in the order given, without AddEvent.
        /// </summary>
        private static TherapySession SessionWith(params DeviceEvent[] events)
        {
            TherapySession session = Session(Night, 8, TherapyMode.CPAP);
            session.EventLog.AddRange(events);
            return session;
        }

        /// <summary>
        /// Sets the duration that the averages weight the event by, and returns the same event so
        /// it can be written inline.
        /// </summary>
        private static T Lasting<T>(T deviceEvent, double minutes) where T : DeviceEvent
        {
            deviceEvent.Duration = TimeSpan.FromMinutes(minutes);
            return deviceEvent;
        }

        /// <summary>
        /// EndRange decides which of two merged devices counts as newer for device fields such as
        /// SerialNumber.
        /// </summary>
        private static PatientTherapyDeviceData Device(string serialNumber, DateTime endRange, params TherapySession[] sessions)
        {
            PatientTherapyDeviceData device = new PatientTherapyDeviceData();
            device.SerialNumber = serialNumber;
            device.EndRange = endRange;
            device.Sessions.AddRange(sessions);
            return device;
        }

        [Fact]
        public void MergeAddsNewSessionsInTheWindowAndTakesDeviceFieldsOnlyFromNewerData()
        {
            TherapySession known = Session(Night, 8, TherapyMode.CPAP);
            // Same start and mode as known and only 36 s longer, so Merge treats it as already
            // present.
            TherapySession sameAgain = Session(Night, 8.01, TherapyMode.CPAP);
            // Same start as known but a different mode, so it counts as a new session.
            TherapySession sameStartOtherMode = Session(Night, 8, TherapyMode.BiLevel);
            TherapySession inWindow = Session(Night.AddDays(1), 7, TherapyMode.CPAP);
            // Starts five days after Night, beyond the Night to Night plus three days window
            // passed to Merge.
            TherapySession outsideWindow = Session(Night.AddDays(5), 7, TherapyMode.CPAP);

            PatientTherapyDeviceData tdd1 = Device("OLD", Night.AddDays(1), known);
            PatientTherapyDeviceData older = Device("OLDER", Night, Session(Night.AddDays(2), 6, TherapyMode.CPAP));
            PatientTherapyDeviceData newer = Device("NEW", Night.AddDays(6), sameAgain, sameStartOtherMode, inWindow, outsideWindow);

            // older ends before tdd1's EndRange, so its serial number is not taken, but its
            // session at Night plus two days lies in the window and is still added.
            TherapyDeviceDataFactory.Merge(tdd1, older, Night, Night.AddDays(3));
            Assert.Equal("OLD", tdd1.SerialNumber);

            PatientTherapyDeviceData merged = TherapyDeviceDataFactory.Merge(tdd1, newer, Night, Night.AddDays(3));

            // Merge adds into tdd1 and returns that same object.
            Assert.Same(tdd1, merged);
            Assert.DoesNotContain(sameAgain, merged.Sessions);
            Assert.Contains(sameStartOtherMode, merged.Sessions);
            Assert.Contains(inWindow, merged.Sessions);
            Assert.DoesNotContain(outsideWindow, merged.Sessions);
            // known, older's session, sameStartOtherMode and inWindow.
            Assert.Equal(4, merged.Sessions.Count);
            Assert.Equal("NEW", merged.SerialNumber);
        }

        [Fact]
        public void ClassicTrendSummaryHoldsTimeWeightedAveragesAndLastSettings()
        {
            TherapySessions sessions = new TherapySessions
            {
                SessionWith(
                    Lasting(new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.Zero, 8), 10),
                    Lasting(new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromMinutes(10), 10), 30),
                    new SettingsChangeEvent(SettingsChangeEventType.SetTargetPressure, TimeSpan.Zero, 6),
                    new SettingsChangeEvent(SettingsChangeEventType.SetMaximumPressure, TimeSpan.Zero, 15),
                    new SettingsChangeEvent(SettingsChangeEventType.SetHumidifierSetting, TimeSpan.Zero, 2),
                    new SettingsChangeEvent(SettingsChangeEventType.SetHumidifierSetting, TimeSpan.FromMinutes(20), 3))
            };

            TherapyDeviceDataFactory.GenerateClassicTrendSummaries(sessions);

            ClassicTrendSummary summary = Assert.IsType<ClassicTrendSummary>(sessions[0].TherapyDeviceSummary);
            // (8 × 10 + 10 × 30) / 40 minutes = 9.5.
            Assert.Equal(9.5f, summary.AvgCpap, 3);
            Assert.Equal(6f, summary.AvgEpap);
            Assert.Equal(15f, summary.OverallMaxAPAPsetting);
            // The humidifier change at 20 minutes replaces the one at zero.
            Assert.Equal(3u, summary.LastHumidifierSetting);
            Assert.Equal(10f, summary.LastCPAPpressure);
            Assert.Equal(6f, summary.LastEPAPpressure);
            // The log holds no IPAP setting or pressure, so -1 marks it missing.
            Assert.Equal(-1f, summary.LastIPAPpressure);
        }

        [Fact]
        public void SynchronyTrendSummaryHoldsAveragesAndAlarmCountsAndReplacesTheEarlierSummary()
        {
            TherapySession session = SessionWith(
                Lasting(new PressureChangeEvent(PressureChangeEventType.TherapeuticPressure, TimeSpan.Zero, 14), 30),
                Lasting(new PressureChangeEvent(PressureChangeEventType.TherapeuticPressure, TimeSpan.FromMinutes(30), 18), 10),
                Lasting(new FlowEvent(FlowEventType.BreathRate, TimeSpan.Zero, 12), 20),
                Lasting(new FlowEvent(FlowEventType.BreathRate, TimeSpan.FromMinutes(20), 18), 40),
                new TherapyEvent(TherapyEventType.Apnea, TimeSpan.FromMinutes(5), 2),
                new TherapyEvent(TherapyEventType.Apnea, TimeSpan.FromMinutes(9), 1),
                new TherapyEvent(TherapyEventType.LowLeak, TimeSpan.FromMinutes(12), 4));
            TherapySessions sessions = new TherapySessions { session };
            TherapyDeviceDataFactory.GenerateClassicTrendSummaries(sessions);

            // Runs after the classic summaries were built; afterwards SessionStatistics holds the
            // Synchrony summary alone.
            TherapyDeviceDataFactory.GenerateSynchronyTrendSummaries(sessions);

            SynchronyTrendSummary summary = Assert.IsType<SynchronyTrendSummary>(Assert.Single(session.SessionStatistics));
            // IPAP (14 × 30 + 18 × 10) / 40 = 15; breath rate (12 × 20 + 18 × 40) / 60 = 16.
            Assert.Equal(15f, summary.AvgIPAP, 3);
            Assert.Equal(16f, summary.AvgBreathRate, 3);
            // Counts add up event values rather than events: apneas 2 + 1 = 3, and the single
            // LowLeak value of 4 gives the disconnect count.
            Assert.Equal(3u, summary.ApneaAlarmCount);
            Assert.Equal(4u, summary.PatientDisconnectCount);
            Assert.Equal(0u, summary.LowTidalVolumeCount);
        }

        [Fact]
        public void MinuteVentilationIsAveragedIntoTheVentilatorTrendSummary()
        {
            TherapySession session = SessionWith(
                Lasting(new FlowEvent(FlowEventType.ExhaledMinuteVentilation, TimeSpan.Zero, 6), 10),
                Lasting(new FlowEvent(FlowEventType.ExhaledMinuteVentilation, TimeSpan.FromMinutes(10), 8), 30));
            VentilatorTrendSummary summary = new VentilatorTrendSummary(TherapyMode.Ventilator);
            // The summary is attached first; GenerateMinuteVentForVentilator fills this same
            // object, which the test reads afterwards.
            session.AddStatistics(summary);

            TherapyDeviceDataFactory.GenerateMinuteVentForVentilator(new TherapySessions { session });

            // (6 × 10 + 8 × 30) / 40 minutes = 7.5.
            Assert.Equal(7.5f, summary.AvgMinuteVent, 3);
        }

        [Fact]
        public void EpisodicSessionBecomesDurationBasedWithinItsPatientConnection()
        {
            TherapyEvent beforeConnect = new TherapyEvent(TherapyEventType.Apnea, TimeSpan.FromSeconds(30), 1);
            TherapyEvent duringConnect = new TherapyEvent(TherapyEventType.Apnea, TimeSpan.FromSeconds(200), 1);
            TherapySession episodic = SessionWith(
                new StateChangeEvent(StateChangeEventType.MaskOn, TimeSpan.FromSeconds(60)),
                new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromSeconds(120), 8),
                new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromSeconds(180), 8),
                new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromSeconds(240), 10),
                beforeConnect,
                duringConnect,
                new StateChangeEvent(StateChangeEventType.MaskOff, TimeSpan.FromSeconds(600)));
            episodic.SessionID = 7;

            TherapySession durationBased = TherapyDeviceDataFactory.EpisodicToDurationBasedSession(episodic, 60, 60);

            // The new session keeps the episodic session's ID.
            Assert.Equal(7u, durationBased.SessionID);
            PressureChangeEvent[] pressures = durationBased.EventLog.OfType<PressureChangeEvent>().ToArray();
            // Three pressure records become two: the first from the MaskOn at 60 s for 120 s, the
            // second from 180 s up to the MaskOff at 600 s.
            Assert.Equal(2, pressures.Length);
            Assert.Equal((60, 120), ((int)pressures[0].EventRelativeTime.TotalSeconds, (int)pressures[0].Duration.TotalSeconds));
            Assert.Equal((180, 420), ((int)pressures[1].EventRelativeTime.TotalSeconds, (int)pressures[1].Duration.TotalSeconds));
            // MaskOn at 60 s and MaskOff at 600 s become one PatientConnect lasting 540 s, the
            // only state change left.
            StateChangeEvent connect = Assert.IsType<StateChangeEvent>(Assert.Single(durationBased.EventLog, e => e is StateChangeEvent));
            Assert.Equal(StateChangeEventType.PatientConnect, connect.Type);
            Assert.Equal(TimeSpan.FromSeconds(540), connect.Duration);
            // Events inside the connection are kept as the same instances; the apnea at 30 s,
            // before MaskOn, is dropped.
            Assert.Contains(duringConnect, durationBased.EventLog);
            Assert.DoesNotContain(beforeConnect, durationBased.EventLog);
        }
    }
}
