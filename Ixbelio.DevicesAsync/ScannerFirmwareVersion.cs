/*
 * Classifies scanner firmware by its AppType code through extension methods on FirmwareVersion.
 * Most capability tests just check whether the code is in one of the static lists below. HasModbus
 * and HasBake also compare the version against minimums held on ScannerComm. A new scanner type
 * must have its code added to every list for each feature it supports.
 */
using System;
using System.Linq;

namespace Ixbelio.DevicesAsync
{
	public static class ScannerFirmwareVersion
	{
		/// <summary>
		/// The serial and Ethernet lists share no code.
		/// </summary>
		public static readonly string[] SerialScannerTypes = new string[] {"S2", "S4", "S6", "S8", "SA", "SC", "SE", "SG"};
		public static readonly string[] EthernetScannerTypes = new string[] {"S1", "S3", "S5", "S7", "S9", "SB", "SD", "SF"};
		public static readonly string[] HeaterScannerTypes = new string[] {"S3", "S4", "S5", "S6" };
		public static readonly string[] MotorPurgeScannerTypes = new string[] { "S3", "S4" };
		public static readonly string[] SolenoidPurgeScannerTypes = new string[] { "S7", "S8", "SB", "SC" };
		public static readonly string[] HallPurgeScannerTypes = new string[] { "S7", "S8", "S9", "SA", "SB", "SC", "SD", "SE" };
		public static readonly string[] LinePressureScannerTypes = new string[] { "SB", "SC" };
		public static readonly string[] AnalogModeTypes = new string[] { "S1", "S2", "SF", "SG" };
		public static readonly string[] HiLoSpeedTypes = new string[] { "SF", "SG" };
		/// <summary>
		/// This refers to the same array instance as SolenoidPurgeScannerTypes, so the two always
		/// hold the same codes.
		/// </summary>
		public static readonly string[] HasSingleCalLine = SolenoidPurgeScannerTypes;

		public static bool IsEthernetScanner(this FirmwareVersion version)
		{
			return EthernetScannerTypes.Contains(version.AppType);
		}

		public static bool HasHeater(this FirmwareVersion version)
		{
			return HeaterScannerTypes.Contains(version.AppType);
		}

		public static bool HasMotorPurge(this FirmwareVersion version)
		{
			return MotorPurgeScannerTypes.Contains(version.AppType);
		}

		public static bool HasSolenoidPurge(this FirmwareVersion version)
		{
			return SolenoidPurgeScannerTypes.Contains(version.AppType);
		}

		public static bool HasModbus(this FirmwareVersion version)
		{
			// Requires a version strictly above the Modbus minimum and uses the version's own
			// IsEthernet flag, not the AppType list that IsEthernetScanner checks.
			return (version > ScannerComm.MinModbusLockVersion && version.IsEthernet);
		}

		public static bool HasLinePressure(this FirmwareVersion version)
		{
			//Bit of a hack until scanner reports this lock
			return LinePressureScannerTypes.Contains(version.AppType);
		}

		public static bool HasAnalogMode(this FirmwareVersion version)
		{
			//Bit of a hack until scanner reports this lock
			return AnalogModeTypes.Contains(version.AppType);
		}

		public static bool HasBake(this FirmwareVersion version)
		{
			// Bake needs both a heater type code and a version at or above the bake minimum; this
			// bound is inclusive, unlike the one in HasModbus.
			return version.HasHeater() && version >= ScannerComm.MinScannerBakeVersion;
		}

		public static bool HasHiLoSpeed(this FirmwareVersion version)
		{
			return HiLoSpeedTypes.Contains(version.AppType);
		}
	}
}
