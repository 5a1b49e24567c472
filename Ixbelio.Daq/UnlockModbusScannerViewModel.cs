using Ixbelio.Framework;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Dialog that asks whether to unlock the Modbus of a scanner, and unlocks it on OK.
    /// </summary>
    public class UnlockModbusScannerViewModel : OkCancelAsyncViewModel
    {
        private readonly ScannerMeasurementViewModel _scannerMeasurement;

        public UnlockModbusScannerViewModel(ScannerMeasurementViewModel scannerMeasurement)
        {
            _scannerMeasurement = scannerMeasurement;
            Name = "Unlock Modbus";
        }

        /// <summary>
        /// Gets the question shown.
        /// </summary>
        public string Message => string.Format("The Modbus of scanner {0} is locked. Unlock it?", _scannerMeasurement.Name);

        /// <summary>
        /// Runs on OK. The dialog closes only after the unlock has finished.
        /// </summary>
        protected override async Task ContinueAsync()
        {
            // If the unlock throws, the close below is skipped and the dialog stays open with the
            // scanner still locked.
            await _scannerMeasurement.UnlockModbus();
            CloseViewCommand.Execute(null);
        }
    }
}
