using Ixbelio.DevicesAsync;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Modal dialog that brings a scanner to an operation mode (the solenoid mode dialog for a scanner of the device list).
    /// </summary>
    public class ToOperationModeViewModel : SolenoidModeViewModel
    {
        /// <summary>
        /// Only unwraps the ScannerViewModel to its scanner. All behaviour comes from
        /// SolenoidModeViewModel.
        /// </summary>
        public ToOperationModeViewModel(ScannerViewModel scanner, OperationMode mode)
            : base(scanner.Scanner, mode)
        {
        }
    }
}
