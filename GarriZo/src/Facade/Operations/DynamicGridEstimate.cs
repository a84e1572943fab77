/*
 * Repeat and anchor modes for a dynamic grid; each member's Description attribute holds a spaced
 * label for display.
 */
using System.ComponentModel;

namespace GarriZo.Facade.Operations
{
    public enum DynamicGridRepeatMode
    {
        [Description("Pattern Repeat")]
        PatternRepeat,
        [Description("Last Repeat")]
        LastRepeat,
    }

    public enum DynamicGridAnchorMode
    {
        [Description("Start")]
        Start,
        [Description("Center")]
        Center,
        [Description("End")]
        End,
    }
}
