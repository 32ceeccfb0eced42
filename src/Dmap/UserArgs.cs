using System;

namespace Dmap
{
    /// <summary>
    /// The arguments of the RequireCredentials event.
    /// </summary>
    public class UserArgs : EventArgs
    {
    }
}
