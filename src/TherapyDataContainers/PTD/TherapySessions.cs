using System.Collections.Generic;

namespace Zentevik.Obtedex.TherapyDataContainers.PTD
{
    /// <summary>
    /// The therapy sessions of a device's data.
    /// </summary>
    public class TherapySessions : List<TherapySession>
    {
    }
}
