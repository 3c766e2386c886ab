namespace Zentevik.Obtedex.TherapyDataContainers.Base
{
    /// <summary>
    /// The mode of therapy a device delivered during a session.
    /// </summary>
    public enum TherapyMode
    {
        CPAP,
        BiLevel,
        Ventilator
    }
}
