/*
 * Value type that describes a sensor by class and pressure type. Intelligence and map are set only
 * by the four-argument constructor and stay null otherwise. ToString builds a short display name
 * from these.
 */
using System.Linq;
using System.Text;

using Ixbelio.Measurement;

namespace Ixbelio.DevicesAsync
{
    public struct SensorType
    {
        public SensorClass Class { get; private set; }
        public PressureType PressureType { get; private set; }

        //Only intelligent sensor type
        public SensorIntelligence? Intelligence { get; private set; }
        public int? Map { get; private set; }

        public SensorType(SensorClass cl, PressureType pType)
            : this()
        {
            Class = cl;
            PressureType = pType;
        }

        public SensorType(SensorClass cl, PressureType pType, SensorIntelligence intel, int map)
            : this(cl, pType)
        {
            Intelligence = intel;
            Map = map;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            // A Class at its default value means no class was set, so the pressure type name is
            // shown instead. With Map 3, for example, the text ends in " M3".
            if (Class == default(SensorClass))
                sb.Append(PressureType.ToString());
            else
                sb.Append(Class.ToString());

            if (Map.HasValue)
                sb.AppendFormat(" M{0}", Map.Value);
            return sb.ToString();
        }
    }
}
