// Stand-in for HomeSeer's value/status and value/graphic pairs (HomeSeerAPI.VSVGPairs): data that
// holds what the plug-in sets.
namespace HomeSeerAPI.VSVGPairs
{
    public enum VSVGPairType
    {
        SingleValue = 1,
        Range = 2
    }

    /// <summary>
    /// Where a control is drawn on the device's row.
    /// </summary>
    public class RenderLocation
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public int ColumnSpan { get; set; }
    }

    /// <summary>
    /// A value (or range) with its status text and the control that sets it.
    /// </summary>
    public class VSPair
    {
        public VSPair(ePairStatusControl statusControl)
        {
            ControlStatus = statusControl;
            Render_Location = new RenderLocation();
        }

        public ePairStatusControl ControlStatus { get; private set; }
        public VSVGPairType PairType { get; set; }
        public Enums.CAPIControlType Render { get; set; }
        public RenderLocation Render_Location { get; private set; }
        public string Status { get; set; }
        public double Value { get; set; }
        public double RangeStart { get; set; }
        public double RangeEnd { get; set; }
        public string RangeStatusPrefix { get; set; }
        public string RangeStatusSuffix { get; set; }
        public bool IncludeValues { get; set; }
    }

    /// <summary>
    /// A value (or range) with the graphic shown for it.
    /// </summary>
    public class VGPair
    {
        public VSVGPairType PairType { get; set; }
        public string Graphic { get; set; }
        public double Set_Value { get; set; }
        public double RangeStart { get; set; }
        public double RangeEnd { get; set; }
    }
}
