// Stand-in for SciChart v3 enums: axis auto-ranging, and mouse modifier keys (its namespace is only imported).
namespace Abt.Controls.SciChart.Visuals.Axes
{
    /// <summary>Always: fit the data on every draw; Never/Once: keep the given range (the data's when none).</summary>
    public enum AutoRange { Always, Never, Once }
}

namespace Abt.Controls.SciChart.Utility.Mouse
{
    public enum MouseModifier { None, Shift, Ctrl }
}
