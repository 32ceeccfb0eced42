using System;

namespace Dmap
{
    /// <summary>
    /// The arguments of the ServiceFound event.
    /// </summary>
    public class ServiceArgs : EventArgs
    {
    }
}
