using System.Collections.Generic;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// One range of a DAQ channel, numbered from 0.
    /// </summary>
    public class DaqSpan
    {
        /// <summary>
        /// Num is the span's position in the device's range list, as ParseRanges assigns it.
        /// </summary>
        public DaqSpan(double min, double max, int num)
        {
            Min = min;
            Max = max;
            Num = num;
        }

        public double Min { get; private set; }
        public double Max { get; private set; }
        public int Num { get; private set; }
    }

    /// <summary>
    /// The ranges a DAQ channel can be set to.
    /// </summary>
    public class DaqRanges
    {
        public DaqRanges(List<DaqSpan> spans)
        {
            // The list is kept as given, not copied.
            Spans = spans;
        }

        public List<DaqSpan> Spans { get; private set; }
    }

    /// <summary>
    /// The active range of a DAQ channel; Num is null when none is active.
    /// </summary>
    public class DaqActiveRange
    {
        public DaqActiveRange(int? num)
        {
            // Null stands for a "None" reply.
            Num = num;
        }

        public int? Num { get; private set; }
    }
}
