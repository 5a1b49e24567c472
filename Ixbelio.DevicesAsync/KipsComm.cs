/*
 * Drives a device's line motor and piston motor and reads its hall-block position, by sending text
 * commands built from CommandPrefix over the inherited Stream and mapping each one-line reply to
 * an enum or an on/off state. Replies are matched by case-insensitive substring. For position
 * queries, unrecognized text falls through to Intermediate rather than raising; only the
 * line-motor on/off calls throw DeviceResultException. Both move methods temporarily raise the
 * stream timeout and restore it in a finally block, so the original timeout is back in place even
 * if the send throws.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using NLog;

namespace Ixbelio.DevicesAsync
{
    public class KipsComm : DaqComm, IHallBlockDeviceComm
    {
        public override DeviceType Type { get { return DeviceType.Kips; } }

        public async Task<LineMotorPosition> MoveLineMotor(LineMotorPosition position)
        {
            // Intermediate is only ever a reported state, never a target, since the command below
            // can express only CA or PU.
            if (position == LineMotorPosition.Intermediate)
                throw new ArgumentException("Cannot try to move to the intermediate position", "position");

            // The timeout is saved so the finally block can put it back. A timeout of zero or less
            // is left unchanged rather than raised.
            int origTimeout = Stream.Timeout;
            //Probably LV controlling stepper motor...can take a while
            if (origTimeout > 0)
                Stream.Timeout = 600000;
            string str;
            try
            {
                // For example, with a prefix of X, a Cal target sends "X LI CA". Any other allowed
                // target sends PU.
                str = await Stream.SendAndGetLineAsync(CommandPrefix + " LI " + (position == LineMotorPosition.Cal ? "CA" : "PU"));
            }
            finally
            {
                Stream.Timeout = origTimeout;
            }

            // "cal" is tested before "purge", so a reply containing both reads as Cal. A reply
            // containing neither returns Intermediate, not an error.
            if (str.ToLowerInvariant().Contains("cal"))
                return LineMotorPosition.Cal;
            if (str.ToLowerInvariant().Contains("purge"))
                return LineMotorPosition.Purge;
            else
                return LineMotorPosition.Intermediate;
        }

        /// <summary>
        /// Gets the current status of the line motor.
        /// </summary>
        /// <returns>Line motor position</returns>
        public async Task<LineMotorPosition> GetLineMotorStatus()
        {
            // This is the query form: "LI" with no argument, parsed the same way as the reply to
            // MoveLineMotor.
            string str = await Stream.SendAndGetLineAsync(CommandPrefix + " LI");
            if (str.ToLowerInvariant().Contains("cal"))
                return LineMotorPosition.Cal;
            if (str.ToLowerInvariant().Contains("purge"))
                return LineMotorPosition.Purge;
            else
                return LineMotorPosition.Intermediate;
        }

        public async Task<PistonMotorPosition> MovePistonMotor(PistonMotorPosition position)
        {
            if (position == PistonMotorPosition.Intermediate)
                throw new ArgumentException("Cannot try to move to the intermediate position", "position");

            int origTimeout = Stream.Timeout;
            //Probably LV controlling stepper motor...can take a while
            if (origTimeout > 0)
                Stream.Timeout = 600000;
            string str;
            try
            {
                // A Measure target sends ME; Purge sends PU.
                str = await Stream.SendAndGetLineAsync(CommandPrefix + " PI " + (position == PistonMotorPosition.Measure ? "ME" : "PU"));
            }
            finally
            {
                Stream.Timeout = origTimeout;
            }

            // "meas" is a prefix, so a reply with "measure" or "measured" also gives Measure.
            if (str.ToLowerInvariant().Contains("meas"))
                return PistonMotorPosition.Measure;
            if (str.ToLowerInvariant().Contains("purge"))
                return PistonMotorPosition.Purge;
            else
                return PistonMotorPosition.Intermediate;
        }

        /// <summary>
        /// Gets the current status of the piston motor.
        /// </summary>
        /// <returns>Piston motor position</returns>
        public async Task<PistonMotorPosition> GetPistonMotorStatus()
        {
            string str = await Stream.SendAndGetLineAsync(CommandPrefix + " PI");
            if (str.ToLowerInvariant().Contains("meas"))
                return PistonMotorPosition.Measure;
            if (str.ToLowerInvariant().Contains("purge"))
                return PistonMotorPosition.Purge;
            else
                return PistonMotorPosition.Intermediate;
        }

        public async Task<BlockPosition> GetHallBlockPosition()
        {
            // A reply with "purge" maps to Pressure and one with "measure" maps to Vacuum. Unlike
            // the piston parse, the full word "measure" is needed here; anything else gives
            // Intermediate.
            string str = await Stream.SendAndGetLineAsync(CommandPrefix + " PU");
            if (str.ToLowerInvariant().Contains("purge"))
                return BlockPosition.Pressure;
            else if (str.ToLowerInvariant().Contains("measure"))
                return BlockPosition.Vacuum;
            else
                return BlockPosition.Intermediate;
        }


        public async Task<bool> GetLineMotor()
        {
            string command = CommandPrefix + " LI MO";
            string str = await Stream.SendAndGetLineAsync(command);
            // "off" is tested first, so a reply containing both words reads as off. A reply with
            // neither word throws, carrying the command and the raw reply.
            if (str.ToLowerInvariant().Contains("off"))
                return false;
            else if (str.ToLowerInvariant().Contains("on"))
                return true;
            else
                throw new DeviceResultException(command, str, "Error reading line motor on/off");
        }


        public async Task SetLineMotor(bool active)
        {
            string command = CommandPrefix + " LI MO " + (active ? "ON" : "OFF");
            string str = await Stream.SendAndGetLineAsync(command);
            // The call returns only when the reply contains the word for the requested state; any
            // other reply throws.
            if (active && str.ToLowerInvariant().Contains("on"))
                return;
            else if (!active && str.ToLowerInvariant().Contains("off"))
                return;
            throw new DeviceResultException(command, str, "Error setting line motor");
        }
    }
}
