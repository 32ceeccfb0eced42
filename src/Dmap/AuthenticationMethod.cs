namespace Dmap
{
    /// <summary>
    /// An enumeration of Authentication methods used in dmap.
    /// </summary>
    public enum AuthenticationMethod : byte
    {
        /// <summary>
        /// No authentication.
        /// </summary>
        None = 0,

        /// <summary>
        /// Authentication using user name and password.
        /// </summary>
        UserAndPassword = 1,

        /// <summary>
        /// Authentication using password.
        /// </summary>
        Password = 2
    }
}
