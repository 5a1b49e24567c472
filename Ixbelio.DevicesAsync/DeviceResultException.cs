/*
 * Exception raised when a device reply fails a check; it keeps the sent command and the raw reply
 * in Command and Result.
 */
using System;

namespace Ixbelio.DevicesAsync
{
    public class DeviceResultException : Exception
    {
        private string _command;
        private string _result;

        public DeviceResultException(string command, string result, string message, Exception innerException) : base(message, innerException)
        {
            _command = command;
            _result = result;
        }

        public DeviceResultException(string command, string result, string message)
            : this(command, result, message, null) { }

        public string Command { get { return _command; } }
        public string Result { get { return _result; } }

        /// <summary>
        /// Returns the base text only, so Command and Result must be read from the properties.
        /// </summary>
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
