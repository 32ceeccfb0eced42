namespace Dmap
{
    /// <summary>
    /// The class ServiceHandler is a delegate that allow to manage ServiceFound event.
    /// </summary>
    public delegate void ServiceHandler(object o, ServiceArgs args);
}
