using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Operating mode of a transducer.
    /// </summary>
    public enum TransducerMode
    {
        /// <summary>
        /// Members are sent by name in "MD" commands, so each name is the text the device receives.
        /// </summary>
        Command,
        Sampling,
        Stream,
        Run
    }

    /// <summary>
    /// Format of the packets a transducer streams.
    /// </summary>
    public enum TransducerStreamFormat
    {
        /// <summary>
        /// Sent by name in "FO" commands; renaming a member changes the command text.
        /// </summary>
        PressureOnly,
        PressureAndTemperature
    }

    /// <summary>
    /// Filter corner frequency in percent of the sampling rate ([Value]); values are indexes of TransducerFilter.FilterFrequencies_percent.
    /// </summary>
    public enum TransducerFilterFrequencyPercent
    {
        /// <summary>
        /// SetFilter sends GetEnumValue() of these members rather than their names.
        /// </summary>
        [Value(1)]
        Percent1,
        [Value(2)]
        Percent2,
        [Value(5)]
        Percent5,
        [Value(10)]
        Percent10,
        [Value(20)]
        Percent20,
        [Value(40)]
        Percent40
    }
}
