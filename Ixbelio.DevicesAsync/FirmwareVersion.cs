/*
 * Parses, formats, orders and compares firmware versions of the form major.minor.subminor, with an
 * optional one-letter version type and an optional application type code. FromString reads the
 * layout that ToString writes, so output such as 1.2.3(B) xS1 parses back to the same fields.
 * Equality, hashing and ordering use only the three numbers and the type letter. The application
 * type drives the capability checks, which look it up in the code lists here and in the scanner
 * and DAQ helper classes.
 */
using System;
using System.Linq;

namespace Ixbelio.DevicesAsync
{
    public struct FirmwareVersion : IComparable<FirmwareVersion>, IComparable
    {
        // Serial device types
        public static readonly string[] SerialDeviceTypes = new[] { "S2", "S4", "S6", "S8", "SA", "SC", "SE", "SG", "T2" };
        public static readonly string[] EthernetDeviceTypes = new[] { "S1", "S3", "S5", "S7", "S9", "SB", "SD", "SF", "T1" };

        
        public ushort MajorVersion { get; private set; }
        public ushort MinorVersion { get; private set; }
        public ushort SubMinorVersion { get; private set; }
        /// <summary>
        /// Null when the version carries no type letter; a '\0' passed to a constructor is stored
        /// as null as well.
        /// </summary>
        public char? VersionType { get; private set; }
        /// <summary>
        /// Stays null after the three-number constructor, because this() gives every field its
        /// default first.
        /// </summary>
        public string AppType { get; private set; }
        
        /// <summary>
        /// Calling this() first gives the struct all-default fields, which lets the body assign the
        /// auto-properties through their setters.
        /// </summary>
        public FirmwareVersion(ushort majorVersion, ushort minorVersion, ushort subMinorVersion) : this()
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            SubMinorVersion = subMinorVersion;
            VersionType = null;
        }
        public FirmwareVersion(ushort majorVersion, ushort minorVersion, ushort subMinorVersion, char versionType) : this(majorVersion, minorVersion, subMinorVersion)
        {
            // For example, 'B' is stored as 'B', while '\0' leaves VersionType null, so callers
            // can pass '\0' to mean no type.
            VersionType = (versionType == '\0' ? null : (char?) versionType);
        }
        public FirmwareVersion(ushort majorVersion, ushort minorVersion, ushort subMinorVersion, char versionType, string appType) : this(majorVersion, minorVersion, subMinorVersion, versionType)
        {
            AppType = appType;
        }
        public FirmwareVersion(ushort majorVersion, ushort minorVersion, ushort subMinorVersion, string appType) : this(majorVersion, minorVersion, subMinorVersion)
        {
            AppType = appType;
        }
        public bool IsEthernet { get { return EthernetDeviceTypes.Contains(AppType); } }
        public bool IsSerial { get { return SerialDeviceTypes.Contains(AppType); } }
        public bool HasHeater
        {
            get { return ScannerFirmwareVersion.HasHeater(this); }
        }
        public bool HasBake
        {
            get { return ScannerFirmwareVersion.HasBake(this); }
        }
        public bool HasMotorPurge
        {
            get { return ScannerFirmwareVersion.HasMotorPurge(this); }
        }
        public bool HasSolenoidPurge
        {
            get { return ScannerFirmwareVersion.HasSolenoidPurge(this); }
        }
        public bool HasHallSensor
        {
            // True when AppType appears in either the scanner or the DAQ hall list; with the lists
            // shown, "I1" gives true.
            get { return ScannerFirmwareVersion.HallPurgeScannerTypes.Contains(AppType) || DaqFirmwareVersion.HallPurgeDaqTypes.Contains(AppType); }
        }

        public bool HasMotors
        {
            // Calls the DaqFirmwareVersion extension as a plain static method; with its list,
            // AppType "I1" yields true.
            get { return DaqFirmwareVersion.HasMotors(this); }
        }
        public bool HasLinePressure
        {
            get { return ScannerFirmwareVersion.HasLinePressure(this); }
        }
        public bool HasHiLoSpeed
        {
            get { return ScannerFirmwareVersion.HasHiLoSpeed(this); }
        }
        /// <summary>
        /// Picks one of four layouts by whether a type letter and an AppType are present: 1.2.3,
        /// 1.2.3(B), 1.2.3 xS1 or 1.2.3(B) xS1. An empty AppType is treated like null.
        /// </summary>
        public override string ToString()
        {
            if (VersionType != null)
            {
                if (string.IsNullOrEmpty(AppType))
                {
                    return string.Format("{0}.{1}.{2}({3})", MajorVersion, MinorVersion, SubMinorVersion, VersionType);
                }
                return string.Format("{0}.{1}.{2}({3}) x{4}", MajorVersion, MinorVersion, SubMinorVersion, VersionType,
                                     AppType);

            }
            
            if (string.IsNullOrEmpty(AppType))
            {
                return string.Format("{0}.{1}.{2}", MajorVersion, MinorVersion, SubMinorVersion);
            }
            return string.Format("{0}.{1}.{2} x{3}", MajorVersion, MinorVersion, SubMinorVersion, AppType);

        }

        /// <summary>
        /// Splits at 'x' to get the AppType, reads the letter after '(' as the version type, and
        /// splits the rest at '.' for the numbers. A missing minor or subminor part defaults to 0,
        /// so "4" gives 4.0.0.
        /// </summary>
        public static FirmwareVersion FromString(string s)
        {
            // Every 'x' splits, and only the text between the first and second 'x' becomes
            // AppType. For example, "1.2.3 xS1" gives "1.2.3 " and "S1".
            var versionSplit = s.Split('x');
            var appType = versionSplit.Length > 1 ? versionSplit[1] : null;
            var versionTypeIndex = versionSplit[0].IndexOf('(');
            char? versionType;
            string versionToParse;
            // A '(' at index 0 is not taken as a type marker. For "1.2.3(B) ", the '(' sits at 5,
            // giving type 'B' and numbers "1.2.3".
            if (versionTypeIndex > 0)
            {
                
                versionType = versionSplit[0][versionTypeIndex + 1];
                
                versionToParse = versionSplit[0].Split('(')[0];
            }
            else
            {
                versionType = null;
                versionToParse = versionSplit[0];
            }
            
            // ushort.Parse accepts surrounding white space, so the space left before " x" does not
            // break the subminor value.
            var versionNumberSplit = versionToParse.Split('.');
            try
            {
                var major = ushort.Parse(versionNumberSplit[0]);
                var minor = versionNumberSplit.Length > 1 ? ushort.Parse(versionNumberSplit[1]) : (ushort)0;
                var rev = versionNumberSplit.Length > 2 ? ushort.Parse(versionNumberSplit[2]) : (ushort)0;

                if (versionType.HasValue)
                {
                    return new FirmwareVersion(major, minor, rev, (char)versionType, appType);
                }
                return new FirmwareVersion(major, minor, rev, appType);
            }
            catch (FormatException)
            {

                return new FirmwareVersion(0,0,0);
            }
        }

        /// <summary>
        /// Get the DeviceType from AppType
        /// </summary>
        public DeviceType? DeviceType
        {
            // A null AppType gives null rather than an exception, but a non-null unrecognized code
            // still throws from DeviceTypeFromString.
            get { return AppType == null ? (Ixbelio.DevicesAsync.DeviceType?)null : DeviceTypeFromString(AppType); }
        }

        /// <summary>
        /// Convert a device type string ("S...", "I.", "D." or "T...") to a DeviceType enum
        /// </summary>
        public static DeviceType DeviceTypeFromString(string type)
        {
            if (type == null)
            {
                throw new ArgumentException("Unrecognized application type", "appType");
            }
            // Only the first character counts, compared case-insensitively, so "s1" and "SX" both
            // map to Scanner. An empty string fails at the [0] index with IndexOutOfRangeException
            // instead of reaching the ArgumentException below.
            switch (type.ToUpper()[0])
            {
                case 'S': return Ixbelio.DevicesAsync.DeviceType.Scanner;
                case 'T': return Ixbelio.DevicesAsync.DeviceType.Transducer;
                case 'D': return Ixbelio.DevicesAsync.DeviceType.KDaq;
                case 'I': return Ixbelio.DevicesAsync.DeviceType.Kips;
                case 'L': return Ixbelio.DevicesAsync.DeviceType.ScannerBoot;
                case 'M': return Ixbelio.DevicesAsync.DeviceType.TransducerBoot;
                case 'N': return Ixbelio.DevicesAsync.DeviceType.DaqBoot;
            }
            throw new ArgumentException("Unrecognized application type", "appType");
        }

        public int CompareTo(FirmwareVersion other)
        {
            // Boxes this value and the argument and defers to the object overload, so both
            // overloads order identically.
            return ((IComparable)this).CompareTo(other);
        }

        public int CompareTo(object other)
        {
            if (other == null)
            {
                // Any version sorts after null, following the usual IComparable convention.
                return 1;
            }

            if (!(other is FirmwareVersion))
            {
                throw new ArgumentException("Argument is not a FirmwareVersion instance", "other");
            }
            var o = (FirmwareVersion)other;
            // Compares major, then minor, then subminor, then the type letter, and ignores
            // AppType. CompareTo therefore returns 0 exactly when Equals is true.
            if (MajorVersion > o.MajorVersion)
            {
                return 1;
            }
            if (MajorVersion < o.MajorVersion)
            {
                return -1;
            }
            if (MinorVersion > o.MinorVersion)
            {
                return 1;
            }
            if (MinorVersion < o.MinorVersion)
            {
                return -1;
            }
            if (SubMinorVersion > o.SubMinorVersion)
            {
                return 1;
            }
            if (SubMinorVersion < o.SubMinorVersion)
            {
                return -1;
            }
            // No type letter sorts before any letter, and letters compare by char code: 1.2.3 <
            // 1.2.3(A) < 1.2.3(B), while 1.2.3(b) sorts above 1.2.3(B).
            if (VersionType == null && o.VersionType == null)
            {
                return 0;
            }
            if (VersionType == null && o.VersionType != null)
            {
                return -1;
            }
            if (VersionType != null && o.VersionType == null)
            {
                return +1;
            }
            return VersionType.Value.CompareTo(o.VersionType.Value);
        }


        public static bool operator >(FirmwareVersion left, FirmwareVersion right)
        {
            return left.CompareTo(right) > 0;
        }
        public static bool operator <(FirmwareVersion left, FirmwareVersion right)
        {
            return left.CompareTo(right) < 0;
        }
        public static bool operator >=(FirmwareVersion left, FirmwareVersion right)
        {
            return left.CompareTo(right) >= 0;
        }
        public static bool operator <=(FirmwareVersion left, FirmwareVersion right)
        {

            return left.CompareTo(right) <= 0;
        }
        public static bool operator ==(FirmwareVersion left, FirmwareVersion right)
        {
            // Uses Equals, so 1.2.3 xS1 == 1.2.3 xS2 is true even though the AppType differs.
            return left.Equals(right);
        }

        public static bool operator !=(FirmwareVersion left, FirmwareVersion right)
        {
            return left.Equals(right) == false;
        }

        // Custom Equals to ignore app/device type
        public override bool Equals(object obj)
        {
            if (obj is FirmwareVersion)
            {
                var v = (FirmwareVersion)obj;
                return (MajorVersion == v.MajorVersion && MinorVersion == v.MinorVersion &&
                        SubMinorVersion == v.SubMinorVersion &&
                        VersionType == v.VersionType);
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Combines the same four fields that Equals uses, so equal versions always hash alike;
            // a null VersionType contributes 0.
            var hash = MajorVersion.GetHashCode();

            hash = 31 * hash + MinorVersion.GetHashCode();
            hash = 31 * hash + SubMinorVersion.GetHashCode();
            hash = 31 * hash + VersionType.GetHashCode();
            return hash;

        }
    }
}
