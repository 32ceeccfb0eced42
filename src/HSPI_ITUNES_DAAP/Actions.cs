namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// The plug-in's event actions; it offers none yet.
    /// </summary>
    public class Actions
    {
    }
}
