using Zentevik.Obtedex.TherapyDataContainers.Base;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics.SessionSummary
{
    /// <summary>
    /// Base of the trend summaries of a session; a session holds one of them.
    /// </summary>
    public abstract class TherapyDeviceSummary : Statistic
    {
        #region Constructors

        protected TherapyDeviceSummary(TherapyMode therapyMode)
        {
            this.TherapyMode = therapyMode;
        }

        #endregion




        #region Properties

        /// <summary>
        /// The therapy mode of the summarized session.
        /// </summary>
        public TherapyMode TherapyMode { get; }

        #endregion
    }
}
