using System;
using System.Collections.Generic;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Periodic
{
    /// <summary>
    /// The kinds of periodic channels.
    /// </summary>
    public enum PeriodicChannelTypes
    {
        EventSPO2Channel,
        EventPulseRateChannel
    }

    /// <summary>
    /// Base of the channels of a session's channel set.
    /// </summary>
    public abstract class Channel
    {
    }

    /// <summary>
    /// A channel of samples taken at a fixed period, stored as wavelets.
    /// </summary>
    public class PeriodicChannel : Channel
    {
        #region Constructors

        public PeriodicChannel(PeriodicChannelInfo channelInfo)
        {
            this.ChannelInfo = channelInfo;
            this.WaveLets = new SortedDictionary<DateTime, PeriodicWavelet>();
        }

        #endregion




        #region Properties

        /// <summary>
        /// What the channel holds and at which period.
        /// </summary>
        public PeriodicChannelInfo ChannelInfo { get; }

        /// <summary>
        /// The wavelets by their start time, in time order.
        /// </summary>
        public SortedDictionary<DateTime, PeriodicWavelet> WaveLets { get; }

        #endregion
    }

    /// <summary>
    /// Describes a periodic channel.
    /// </summary>
    public class PeriodicChannelInfo
    {
        /// <summary>
        /// What the channel holds.
        /// </summary>
        public PeriodicChannelTypes ChannelType { get; set; }

        /// <summary>
        /// The smallest value a sample can have.
        /// </summary>
        public long MinOfRange { get; set; }

        /// <summary>
        /// The largest value a sample can have.
        /// </summary>
        public long MaxOfRange { get; set; }

        /// <summary>
        /// The time between two samples.
        /// </summary>
        public uint PeriodInMilliseconds { get; set; }
    }

    /// <summary>
    /// A run of samples of a periodic channel, one each period from its start.
    /// </summary>
    public class PeriodicWavelet
    {
        #region Constructors

        public PeriodicWavelet(DateTime start, List<int> periodicData)
        {
            this.Start = start;
            this.PeriodicData = periodicData;
        }

        #endregion




        #region Properties

        /// <summary>
        /// Time of the first sample.
        /// </summary>
        public DateTime Start { get; }

        /// <summary>
        /// The samples.
        /// </summary>
        public List<int> PeriodicData { get; }

        #endregion
    }
}
