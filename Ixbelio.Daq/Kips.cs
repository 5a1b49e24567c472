/*
 * A Daq that also acts as a Hall block device, exposing its comm cast to KipsComm.
 */
using Ixbelio.DevicesAsync;

namespace Ixbelio.Daq
{
	public class Kips : Daq, IHallBlockDevice
	{
		public Kips(KipsComm comm) : base(comm)
		{
		}

		public KipsComm KipsComm => DaqComm as KipsComm;

		public IHallBlockDeviceComm HallBlockDeviceComm => KipsComm;
	}
}
