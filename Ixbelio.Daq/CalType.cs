/*
 * Calibration types: None, Zero or Full, with no behaviour attached here.
 */
namespace Ixbelio.Daq {
    public enum CalType
    {
        None,
        Zero,
        Full,
    }
}
