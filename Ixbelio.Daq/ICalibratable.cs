namespace Ixbelio.Daq
{
    /// <summary>
    /// A sensor whose offset and slope can be calibrated (ScannerSensor, DaqSensor, TransducerSensor).
    /// Calibration code finds the kind of sensor by type; nothing is called through this interface.
    /// </summary>
    public interface ICalibratable
    {
    }
}
