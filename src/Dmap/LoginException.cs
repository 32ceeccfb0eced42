using System;

namespace Dmap
{
    /// <summary>
    /// Thrown when a login fails; the cause is always its InnerException.
    /// </summary>
    public class LoginException : Exception
    {
        public LoginException(string message, Exception cause)
            : base(message, cause)
        {
        }
    }
}
