/*
 * A Daq with nothing added, built on a DaqComm.
 */
using Ixbelio.DevicesAsync;

namespace Ixbelio.Daq
{
	public class KDaq : Daq
	{
		public KDaq(DaqComm comm) : base(comm)
		{
		}
	}
}
