/*
 * Builds a ten-minute CPAP session in memory with settings, two pressure steps, one patient
 * connection and per-second SpO2 and pulse samples. It then passes the data to
 * TherapyDeviceDataFactory and prints the summaries and events that are on the session afterwards.
 * The session and its channel set must be filled in before the two factory calls, and the results
 * are read only after them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zentevik.Obtedex.TherapyDataContainers.Base;
using Zentevik.Obtedex.TherapyDataContainers.PTD;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Events;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Periodic;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics;
using Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary;
using Zentevik.Obtedex.TherapyParsing.Common.Decoders;

namespace Zentevik.Obtedex.TherapyParsing.Common.Example
{
    /// <summary>
    /// Builds one night of CPAP data with oximetry, summarizes it and prints the results.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            DateTime start = new DateTime(2026, 12, 9, 22, 30, 0);

            // One session: the patient is connected from minute 1 to minute 9.
            TherapySession session = new TherapySession(start);
            // ChannelSets is keyed by this ID, so it must be set before the channels are
            // registered below.
            session.SessionID = 1;
            session.TherapyMode = TherapyMode.CPAP;
            session.Duration = TimeSpan.FromMinutes(10);
            // The connection covers the half-open span from 22:31:00 up to 22:39:00, so
            // FindConnection matches the dip at 22:35:10 but no sample from the first or last
            // minute.
            session.PatientConnections.Add(new StateChangeEvent(StateChangeEventType.PatientConnect, TimeSpan.FromMinutes(1)) { Duration = TimeSpan.FromMinutes(8) });
            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.SetCPAPPressure, TimeSpan.Zero, 9));
            session.AddEvent(new SettingsChangeEvent(SettingsChangeEventType.SetHumidifierSetting, TimeSpan.Zero, 3));
            session.AddEvent(new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromMinutes(1), 9) { Duration = TimeSpan.FromMinutes(3) });
            // Weighted by duration, the two steps average (9·3 + 11·5) / 8 = 10.25 cmH2O.
            session.AddEvent(new PressureChangeEvent(PressureChangeEventType.ConstantPressure, TimeSpan.FromMinutes(4), 11) { Duration = TimeSpan.FromMinutes(5) });

            // One SpO2 and one pulse-rate sample a second over the whole session, with a dip to 87 % at 22:35:10; 255 is no reading.
            List<int> spO2 = new List<int>();
            List<int> pulse = new List<int>();
            // 600 one-second samples span the whole session, not only the connected part.
            for (int second = 0; second < 600; ++second)
            {
                // The dip is a V: 96 at second 301, one point lower each second down to 87 at
                // second 310, and back to 96 at second 319.
                spO2.Add(96 - Math.Max(0, 9 - Math.Abs(second - 310)));
                // (second % 40) / 4 steps through 58 to 67, holding each value for four seconds.
                pulse.Add(second == 200 ? 255 : 58 + (second % 40) / 4);
            }
            // This marker and the pulse marker at second 200 both lie outside the ranges declared
            // below, 0 to 100 and 0 to 250.
            spO2[150] = 255;

            PatientTherapyDeviceData ptd = new PatientTherapyDeviceData();
            ptd.Sessions.Add(session);
            ptd.ChannelSets.Add(session.SessionID, new List<Channel>
            {
                Channel(PeriodicChannelTypes.EventSPO2Channel, 100, start, spO2),
                Channel(PeriodicChannelTypes.EventPulseRateChannel, 250, start, pulse)
            });

            TherapyDeviceDataFactory.GenerateClassicTrendSummaries(ptd.Sessions);
            TherapyDeviceDataFactory.IntegrateWaveformDataIntoPTDSessions(ptd);

            // Unless the factory calls left a ClassicTrendSummary among the session's statistics,
            // either this cast or the next line throws.
            ClassicTrendSummary trend = (ClassicTrendSummary)session.TherapyDeviceSummary;
            Console.WriteLine($"Average CPAP {trend.AvgCpap:0.00} cmH2O, last CPAP {trend.LastCPAPpressure}, humidifier {trend.LastHumidifierSetting}");

            OximetrySummary oximetry = session.OximetrySummary;
            // GetStatistic reads a dictionary, so each figure requested must have been set, or a
            // KeyNotFoundException is thrown.
            Console.WriteLine($"SpO2 min {oximetry.GetStatistic(MMAPTypes.Spo2Min)} max {oximetry.GetStatistic(MMAPTypes.Spo2Max)} avg {oximetry.GetStatistic(MMAPTypes.Spo2Avg):0.00}");
            Console.WriteLine($"Pulse min {oximetry.GetStatistic(MMAPTypes.PulseRateMin)} max {oximetry.GetStatistic(MMAPTypes.PulseRateMax)} avg {oximetry.GetStatistic(MMAPTypes.PulseRateAvg):0.00}");
            Console.WriteLine($"Desaturations {oximetry.GetStatistic(CounterTypes.Desat4PerHourIndex)}, index {oximetry.GetStatistic(MMAPTypes.O2DesatIndex):0.00}/h, time at or below 88 % {oximetry.GetStatistic(TimeAtTypes.DurationBelow90)}");

            // Main adds no events of this type itself, so any that are listed here were added by
            // the factory calls.
            foreach (DurationBasedTherapyEvent desat in session.EventLog.OfType<DurationBasedTherapyEvent>())
            {
                Console.WriteLine($"{desat.Type} at {start + desat.EventRelativeTime:HH:mm:ss} for {desat.Duration.TotalSeconds} s");
            }
        }

        private static PeriodicChannel Channel(PeriodicChannelTypes type, long maxOfRange, DateTime start, List<int> samples)
        {
            PeriodicChannel channel = new PeriodicChannel(new PeriodicChannelInfo { ChannelType = type, MinOfRange = 0, MaxOfRange = maxOfRange, PeriodInMilliseconds = 1000 });
            // Wavelets are keyed by their start time, so adding a second wavelet with the same
            // start would throw.
            channel.WaveLets.Add(start, new PeriodicWavelet(start, samples));
            return channel;
        }
    }
}
