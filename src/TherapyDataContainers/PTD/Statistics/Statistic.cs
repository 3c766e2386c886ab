namespace Zentevik.Obtedex.TherapyDataContainers.PTD.Statistics
{
    /// <summary>
    /// Base of the statistics a therapy session holds. Each class derived directly from it is one kind of
    /// statistic, of which a session holds at most one.
    /// </summary>
    public abstract class Statistic
    {
    }
}
