/*
 * Abstract HWViewModel subclass that adds no members of its own.
 */
using Ixbelio.Framework;
using System.Windows;

namespace Ixbelio.Daq
{
    public abstract class DeviceHWViewModel : HWViewModel
    {

    }
}
