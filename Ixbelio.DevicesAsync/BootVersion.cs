/*
 * Holds a boot loader version as major and minor numbers plus a location flag and a type tag.
 * FromString parses it from the device's VE reply and ToString writes it back. Ordering, through
 * CompareTo and the four relational operators, looks only at Version then SubVersion; Location and
 * BootType never affect it.
 */
using System;
using System.Linq;

namespace Ixbelio.DevicesAsync
{
    public struct BootVersion : IComparable<BootVersion>, IComparable
    {
        /// <summary>
        /// Chains to this() so every auto-property starts at its default before assignment;
        /// BootType stays null with this overload.
        /// </summary>
        public BootVersion(BootLoaderLocation location, int version, int subVersion) : this()
        {
            Location = location;
            Version = version;
            SubVersion = subVersion;
        }

        public BootVersion(BootLoaderLocation location, int version, int subVersion, string bootType) : this(location, version, subVersion)
        {
            BootType = bootType;
        }

        public int Version { get; private set; }
        public int SubVersion { get; private set; }
        public BootLoaderLocation Location { get; private set; }
        public string BootType { get; private set; }

        public static BootVersion FromString(string versionString)
        {
            // e.g. "0.15xB"
            // or really the older format "15x0B"
            // new revised format : "1.11 xDAQB"

            var versionSplit = versionString.Split(new char[] { 'x' });
            // pull out bootloader location
            string versionPortion = versionSplit[1];
            // The last character after the 'x' picks the location: 'B' means Bootloader and
            // anything else means Application. That character is then cut off, and the rest
            // becomes BootType. Example: "1.11 xDAQB" gives Bootloader, BootType "DAQ", Version 1
            // and SubVersion 11, because int.TryParse tolerates the trailing space in "11 ".
            // "15x0B" gives Version 15, SubVersion 0 and BootType "0". A string without 'x', or
            // with nothing after it, throws IndexOutOfRangeException.
            BootLoaderLocation location = versionSplit[1][versionSplit[1].Length - 1] == 'B' ? BootLoaderLocation.Bootloader : BootLoaderLocation.Application;
            versionPortion = versionPortion.Substring(0, versionPortion.Length - 1);
            int ver = 0;
            int subVer = 0;
            // Unparsable numbers fall back to 0 rather than throwing, so "a.b xB" yields 0.0.
            if (versionSplit[0].Contains('.'))
            {
                var s = versionSplit[0].Split(new char[] { '.' });
                if (int.TryParse(s[0], out ver))
                {
                    if (!int.TryParse(s[1], out subVer))
                        subVer = 0;
                }
                else
                {
                    ver = 0;
                }
            }
            else
            {
                subVer = 0;
                if (!int.TryParse(versionSplit[0], out ver))
                    ver = 0;
            }

            return new BootVersion(location, ver, subVer, versionPortion);
        }

        public override string ToString()
        {
            // Always writes the dotted form with a space before 'x', so "15x0B" comes back as
            // "15.0 x0B".
            return string.Format("{0}.{1} x{2}{3}", Version.ToString(), SubVersion.ToString(), BootType, Location == BootLoaderLocation.Bootloader ? "B" : "A");
        }

        #region IComparable methods
        public int CompareTo(BootVersion other)
        {
            return ((IComparable)this).CompareTo(other);
        }
        public int CompareTo(object other)
        {
            // Any value ranks above null; a boxed argument that is not a BootVersion throws
            // ArgumentException.
            if (other == null)
                return 1;

            if (!(other is BootVersion))
                throw new ArgumentException("Argument is not a BootVersion instance", "other");

            BootVersion otherVersion = (BootVersion)other;

            if (this.Version == otherVersion.Version)
                return this.SubVersion.CompareTo(otherVersion.SubVersion);
            return this.Version.CompareTo(otherVersion.Version);
        }
        #endregion

        #region Static comparison operators

        // the last version takes precedence
        public static bool operator >(BootVersion left, BootVersion right)
        {
            if (left.Version == right.Version)
                return left.SubVersion > right.SubVersion;
            return left.Version > right.Version;
        }

        public static bool operator <(BootVersion left, BootVersion right)
        {
            if (left.Version == right.Version)
                return left.SubVersion < right.SubVersion;
            return left.Version < right.Version;
        }

        public static bool operator >=(BootVersion left, BootVersion right)
        {
            if (left.Version == right.Version)
                return left.SubVersion >= right.SubVersion;
            return left.Version >= right.Version;
        }

        public static bool operator <=(BootVersion left, BootVersion right)
        {
            if (left.Version == right.Version)
                return left.SubVersion <= right.SubVersion;
            return left.Version <= right.Version;
        }
        #endregion
    }
}
