/*
 * Event arguments carrying one DeviceViewModel, set at construction and read-only afterwards.
 */
using System;


namespace Ixbelio.Daq {
   public class DeviceEventArgs : EventArgs {
      public DeviceViewModel DeviceUT { get; private set; }

      public DeviceEventArgs(DeviceViewModel deviceUT) : base() {
         DeviceUT = deviceUT;
      }
   }
}
