/*
 * Formats and parses timestamps in one culture-independent pattern, reads a drive's volume serial
 * through WMI, and reads registration service addresses from environment variables.
 */
using System;
using System.Globalization;
using System.Management;

namespace EnvironmentVariables
{
	//Registration service addresses come from the environment variables REG_SERVICE_IPS (separated by ';') and INTERNAL_REG_SERVICE_IP
	public static class Util
	{
		/// <summary>
		/// Seconds are the finest unit, so a time with milliseconds does not come back equal after
		/// formatting and parsing.
		/// </summary>
		private const String TIMESTAMPFORMAT = "yyyy-MM-dd HH:mm:ss";

		public static String getTimeStampString()
		{
			return getTimeStampString (DateTime.Now);
		}

		public static String getTimeStampString(DateTime date)
		{
			// The invariant culture keeps the pattern fixed: 2026-12-24 18:30:05 is written the
			// same under de-DE as under any other culture.
			return date.ToString (TIMESTAMPFORMAT, CultureInfo.InvariantCulture);
		}

		public static DateTime parseDateTimeStampString(String timeStamp)
		{
			// Anything not in exactly this pattern throws FormatException.
			return DateTime.ParseExact (timeStamp, TIMESTAMPFORMAT, CultureInfo.InvariantCulture);
		}

		public static String getDriveID(char drive)
		{
			ManagementObject disk = new ManagementObject ("win32_logicaldisk.deviceid=\"" + drive + ":\"");
			// Loads the object's properties before the indexer reads them.
			disk.Get ();
			return disk ["VolumeSerialNumber"].ToString ();
		}

		public static String[] getAvailableRegServiceIPS()
		{
			String ips = Environment.GetEnvironmentVariable ("REG_SERVICE_IPS");
			// Unset or empty gives an empty array; "a;;b" gives two addresses because empty
			// entries are dropped.
			return String.IsNullOrEmpty (ips) ? new String[0] : ips.Split (new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public static String getTELVOTROInternalRegServiceIP()
		{
			// Null when the variable is not set.
			return Environment.GetEnvironmentVariable ("INTERNAL_REG_SERVICE_IP");
		}
	}
}
