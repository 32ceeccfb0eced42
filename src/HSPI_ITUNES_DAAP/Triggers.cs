namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// The plug-in's event triggers; it offers none yet.
    /// </summary>
    public class Triggers
    {
    }
}
