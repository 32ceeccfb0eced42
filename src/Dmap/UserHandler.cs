namespace Dmap
{
    /// <summary>
    /// The class UserHandler is a delegate that allow to manage RequireCredentials event.
    /// </summary>
    public delegate void UserHandler(object o, UserArgs args);
}
