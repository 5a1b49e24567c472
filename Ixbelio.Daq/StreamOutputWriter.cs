using Ixbelio.DevicesAsync;
using System;
using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Manages the writing of stream data to disk.
    /// </summary>
    public abstract class StreamOutputWriter
    {
        protected DeviceViewModel _deviceUT;
        protected DateTime _start;
        /// <summary>
        /// Counts pressure packets since the current files were opened. It is reset at each
        /// rollover.
        /// </summary>
        protected uint _numSamples;
        /// <summary>
        /// Incremented each time the files roll over.
        /// </summary>
        protected int _numFiles;
        protected bool _temperature;
        protected object _channels;



        protected StreamOutputWriter()
        {
        }
    }
}
