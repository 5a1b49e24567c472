using System;

namespace Ixbelio.Utilities
{
    /// <summary>
    /// Represents a single parameter that came from the event handler.
    /// </summary>
    /// <typeparam name="T">The type of the parameter to send with the event.</typeparam>
    public class ParameterEventArgs<T> : EventArgs
    {
        /// <summary>
        /// Gets the parameter that was supplied by the event.
        /// </summary>
        public T Parameter { get; private set; }

        /// <summary>
        /// Initializes a new instance of the ParameterEventArgs class.
        /// </summary>
        /// <param name="param">The parameter to supply in the event.</param>
        public ParameterEventArgs(T param)
        {
            // Stored as given, not copied. The private setter keeps it unchanged by code outside
            // this class after construction.
            Parameter = param;
        }
    }
}
