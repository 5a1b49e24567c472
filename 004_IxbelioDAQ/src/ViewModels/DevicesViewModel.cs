using Ixbelio.DevicesAsync;
using System;

namespace Ixbelio.Daq
{
    public class GroupChangedEventArgs : EventArgs
    {
        public DeviceGroupViewModel Group { get; private set; }
        public bool Added { get; private set; }
        public int Index { get; private set; }

        public GroupChangedEventArgs(DeviceGroupViewModel group, bool added, int index)
        {
            Group = group;
            Added = added;
            Index = index;
        }
    }
}
