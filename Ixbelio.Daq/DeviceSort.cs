/*
 * Keys for sorting devices by IP address, serial number or user string.
 */
using System;
using System.ComponentModel;

namespace Ixbelio.Daq
{
    public enum DeviceSort
    {
        [Description("IP Address")]
        IP,
        [Description("Serial Number")]
        Serial,
        [Description("User String")]
        User,
    }
}
