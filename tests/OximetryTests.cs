/*
 * Checks how TherapyDeviceDataFactory folds SpO2 and pulse-rate waveforms into a therapy session.
 * Channels reach a session through the ChannelSets key that equals its SessionID, and only samples
 * inside the patient connection count. The results land in the session's OximetrySummary,
 * OximetryHistogram and EventLog. Samples are one per second from the session start, so a sample's
 * index is its offset in seconds. Readings of 255, and 254 in the pulse channel, are left out of
 * every figure. The last two tests drive the histogram counter helper and the desaturation
 * algorithm directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zentevik.Obtedex.TherapyDataContainers.PTD;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Events;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Periodic;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.Histogram;
using Zentevik.Obtedex.TherapyParsing.Common.Decoders;

namespace Zentevik.Obtedex.TherapyParsing.Common.Tests
{
    public class OximetryTests
    {
        /// <summary>
        /// Common start time for sessions, wavelets and the algorithm, so sample offsets read
        /// directly as seconds after it.
        /// </summary>
        private static readonly DateTime Night = new DateTime(2026, 1, 1, 22, 0, 0);

        private static List<int> Repeat(int value, int count)
        {
            return Enumerable.Repeat(value, count).ToList();
        }

        /// <summary>
        /// Builds a channel holding one wavelet that starts at Night with a 1000 ms period, so
        /// sample i sits i seconds after Night; maxOfRange is the channel's upper range (100 for
        /// SpO2, 250 for pulse).
        /// </summary>
        private static PeriodicChannel Channel(PeriodicChannelTypes type, long maxOfRange, List<int> samples)
        {
            PeriodicChannel channel = new PeriodicChannel(new PeriodicChannelInfo { ChannelType = type, MinOfRange = 0, MaxOfRange = maxOfRange, PeriodInMilliseconds = 1000 });
            channel.WaveLets.Add(Night, new PeriodicWavelet(Night, samples));
            return channel;
        }

        [Fact]
        public void WaveformsGiveTheSessionItsOximetryFiguresHistogramAndDesaturationEvents()
        {
            // Samples 0-9 and the second SpO2 wavelet (210-219 s) lie outside the patient connection; their 80 % and
            // 150 bpm must not count, and that wavelet must not add the first one's desaturation again.
            List<int> spO2 = Repeat(80, 10)
                .Concat(Repeat(96, 60)).Concat(new[] { 95, 93, 91, 89 }).Concat(Repeat(88, 9)).Concat(new[] { 90, 92, 94 })
                .Concat(Repeat(96, 124)).ToList();
            // Index 160 falls in the final run of 96; marking it 255 leaves 199 counted samples in
            // the 10 to 209 s connection, 183 of them at 96.
            spO2[160] = 255;
            // Pulse samples 10 to 19 lie inside the connection; without 254 and 255 they are 60,
            // 62, 64, 66, 68, 70, 72 and 74, whose mean is 536 / 8 = 67.
            List<int> pulse = Repeat(150, 10).Concat(new[] { 60, 62, 64, 254, 255, 66, 68, 70, 72, 74 }).ToList();

            TherapySession session = new TherapySession(Night) { SessionID = 3, Duration = TimeSpan.FromMinutes(5) };
            // The connection runs from 10 s for 200 s, so samples 10 through 209 are the ones that
            // count.
            session.PatientConnections.Add(new StateChangeEvent(StateChangeEventType.PatientConnect, TimeSpan.FromSeconds(10)) { Duration = TimeSpan.FromSeconds(200) });
            // Added before integration at 100 s, so the test can check that the desaturation found
            // at 71 s is put ahead of it in the log.
            PressureChangeEvent laterEvent = new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromSeconds(100), 9);
            session.AddEvent(laterEvent);
            PatientTherapyDeviceData ptd = new PatientTherapyDeviceData();
            ptd.Sessions.Add(session);
            PeriodicChannel spO2Channel = Channel(PeriodicChannelTypes.EventSPO2Channel, 100, spO2);
            spO2Channel.WaveLets.Add(Night.AddSeconds(210), new PeriodicWavelet(Night.AddSeconds(210), Repeat(80, 10)));
            // Key 3 matches the session's SessionID, which is how these channels reach this
            // session.
            ptd.ChannelSets.Add(3, new List<Channel> { spO2Channel, Channel(PeriodicChannelTypes.EventPulseRateChannel, 250, pulse) });

            TherapyDeviceDataFactory.IntegrateWaveformDataIntoPTDSessions(ptd);

            OximetrySummary summary = session.OximetrySummary;
            Assert.Equal(96f, summary.GetStatistic(MMAPTypes.Spo2Max));
            Assert.Equal(88f, summary.GetStatistic(MMAPTypes.Spo2Min));
            // 183 samples at 96 plus each dip value, divided by the 199 counted samples.
            Assert.Equal((96f * 183 + 95 + 93 + 91 + 89 + 88 * 9 + 90 + 92 + 94) / 199, summary.GetStatistic(MMAPTypes.Spo2Avg), 3);
            // One desaturation over 199 counted seconds scales to 3600 / 199 events per hour.
            Assert.Equal(3600f / 199, summary.GetStatistic(MMAPTypes.O2DesatIndex), 3);
            Assert.Equal(1u, summary.GetStatistic(CounterTypes.Desat4PerHourIndex));
            // Only the nine 88 % samples are expected here; the single 89 % sample does not add to
            // the figure.
            Assert.Equal(TimeSpan.FromSeconds(9), summary.GetStatistic(TimeAtTypes.DurationBelow90));
            Assert.Equal(74f, summary.GetStatistic(MMAPTypes.PulseRateMax));
            Assert.Equal(60f, summary.GetStatistic(MMAPTypes.PulseRateMin));
            Assert.Equal(67f, summary.GetStatistic(MMAPTypes.PulseRateAvg), 3);

            HistogramCountersAtO2SaturationLevel at96 = Assert.Single(session.OximetryHistogram, level => level.O2SaturationLevel == 96);
            // The histogram's duration at 96 equals the 183 counted seconds at that level.
            Assert.Equal(183u, at96.FindCounterInHistogram(HistogramCounterTypes.Duration).StatValue);
            // The 80 % samples lie outside the connection, so no level 80 may appear.
            Assert.DoesNotContain(session.OximetryHistogram, level => level.O2SaturationLevel == 80);

            Assert.Same(laterEvent, session.EventLog[1]);
            DurationBasedTherapyEvent desat = Assert.IsType<DurationBasedTherapyEvent>(session.EventLog[0]);
            Assert.Equal(DurationBasedTherapyEventType.SPO2Desat, desat.Type);
            // The dip begins with 95 at 70 s, yet the event is expected from the 93 at 71 s and
            // for 14 s, through the 92 at 84 s.
            Assert.Equal(TimeSpan.FromSeconds(71), desat.EventRelativeTime);
            Assert.Equal(TimeSpan.FromSeconds(14), desat.Duration);
        }

        [Fact]
        public void WaveformWithNoReadingInTheConnectionMarksTheFiguresMissing()
        {
            TherapySession session = new TherapySession(Night) { SessionID = 4 };
            session.PatientConnections.Add(new StateChangeEvent(StateChangeEventType.PatientConnect, TimeSpan.Zero) { Duration = TimeSpan.FromSeconds(5) });
            PatientTherapyDeviceData ptd = new PatientTherapyDeviceData();
            ptd.Sessions.Add(session);
            // Every sample is 255 or 254, so nothing is counted and each figure is expected as -1.
            ptd.ChannelSets.Add(4, new List<Channel> { Channel(PeriodicChannelTypes.EventSPO2Channel, 100, Repeat(255, 5)), Channel(PeriodicChannelTypes.EventPulseRateChannel, 250, Repeat(254, 5)) });
            // No session has ID 99, so these valid readings must not reach session 4.
            ptd.ChannelSets.Add(99, new List<Channel> { Channel(PeriodicChannelTypes.EventSPO2Channel, 100, Repeat(90, 5)) });

            TherapyDeviceDataFactory.IntegrateWaveformDataIntoPTDSessions(ptd);

            Assert.Equal(-1f, session.OximetrySummary.GetStatistic(MMAPTypes.Spo2Avg));
            Assert.Equal(-1f, session.OximetrySummary.GetStatistic(MMAPTypes.PulseRateMax));
            Assert.Empty(session.OximetryHistogram);
            Assert.Empty(session.EventLog);
        }

        [Fact]
        public void HistogramCounterIsCreatedAtANewLevelThenAddedTo()
        {
            OximetryHistogram histogram = new OximetryHistogram(Night);

            // The first call adds level 93 with a Duration counter of 4; the second finds that
            // counter and adds 2, giving 6 with no second level or counter.
            TherapyDeviceDataFactory.FindAndUpdateHistogramCounter(histogram, HistogramCounterTypes.Duration, 93, 4);
            TherapyDeviceDataFactory.FindAndUpdateHistogramCounter(histogram, HistogramCounterTypes.Duration, 93, 2);

            HistogramCountersAtO2SaturationLevel level = Assert.Single(histogram);
            Assert.Equal(93, level.O2SaturationLevel);
            Assert.Equal(6u, Assert.Single(level).StatValue);
        }

        [Fact]
        public void DesaturationAlgorithmFindsFourPercentDipsOnly()
        {
            SleepwareDesaturationAlgorithm algorithm = new SleepwareDesaturationAlgorithm(Night);
            // The first dip falls from 96 to 92, four points, and is the one event; the second
            // falls only to 94; the run of 255 is no reading and must not count as a dip.
            IEnumerable<int> samples = Repeat(96, 60).Concat(new[] { 95, 94, 93, 92 }).Concat(Repeat(92, 10)).Concat(new[] { 93, 94, 95 })
                .Concat(Repeat(96, 60)).Concat(new[] { 95, 94 }).Concat(Repeat(94, 10)).Concat(new[] { 95 })
                .Concat(Repeat(96, 60)).Concat(Repeat(255, 15)).Concat(Repeat(96, 60));

            foreach (int sample in samples)
            {
                // Each call feeds one sample, and the algorithm places samples one second apart
                // from the start time given to it.
                algorithm.ProcessSpO2((byte)sample);
            }

            SpO2DesaturationEvent desat = Assert.Single(algorithm.SpO2DesaturationEvents);
            // The event is expected to start at the 94 reading 61 s in and last 15 s, through the
            // 94 at 75 s, with 92 as its lowest value.
            Assert.Equal(Night.AddSeconds(61), desat.StartTime);
            Assert.Equal(TimeSpan.FromSeconds(15), desat.Duration);
            Assert.Equal(92, desat.MinimumO2);

            // Reset with a new start time clears the events found so far.
            algorithm.Reset(Night.AddHours(1));
            Assert.Empty(algorithm.SpO2DesaturationEvents);
        }
    }
}
