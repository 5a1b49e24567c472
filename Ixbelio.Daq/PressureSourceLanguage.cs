/*
 * Manual control of a pressure source, or one of four named source languages.
 */
namespace Ixbelio.Daq
{
    public enum PressureSourceLanguage
    {
        Manual,
        SCPI,
        CPC6000,
        CPG2500,
        MS903x,
    }
}
