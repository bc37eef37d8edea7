/*
 * Checks and registers software licenses that are bound to a fingerprint of the current machine.
 * An encrypted license file holds the key, the server checksum, the encrypted machine ID and the
 * activation date. checkLicenseFile reads that file, first from the configured path and then from
 * a removable drive. It reconciles a per-key registry record of activation date and checksum,
 * derives the end date from the key, and compares both checksums against the current machine.
 * register asks the registration service endpoints in turn, records the activation date, reports
 * the expiry date in the background, and writes the file when the local and server checksums
 * agree. Hardware IDs, the fallback duration, the expiry flag and Instance are static and shared
 * by every instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;
using System.Globalization;

using EnvironmentVariables;
using License.TELVOTRORegistrationService;
using CryptoStream_NS;
using EncryptionFramework;


namespace LicenseNS
{
	/// <summary>
	/// Each instance is tied to one software ID, license path and version, and constructing one
	/// always replaces the static Instance.
	/// </summary>
	public class License
	{
		/// <summary>
		/// The fresh instance also becomes Instance, so callers reading Instance afterwards see
		/// this check's dates.
		/// </summary>
		public static LicenseResult CheckLicense (string softwareID, string licenseFilePath, string versionNr)
		{
			License l = new License (softwareID, licenseFilePath, versionNr, null);
			return l.checkLicense ();
		}

		/// <summary>
		/// Matches keys ending in "LD2", eight digits, "LD" and four digits; the eight digits start
		/// 14 characters from the end and are read as yyyyMMdd.
		/// </summary>
		private static readonly Regex LICENSEENDDATEREGEX = new Regex(@".*LD2[0-9]{8}LD[0-9]{4}$", RegexOptions.Compiled);
		/// <summary>
		/// Also matches every key that the end-date pattern matches, which is why the fixed end
		/// date is tried first.
		/// </summary>
		private static readonly Regex TRIALDURATIONREGEX = new Regex(@".*LD[0-9]{4}$", RegexOptions.Compiled);
		/// <summary>
		/// Update end date form: the eight digits after "UD" sit at Length-14 and are read as
		/// yyyyMMdd.
		/// </summary>
		private static readonly Regex UPDATEDURATIONREGEX_DATE = new Regex (@".*UD[0-9]{8}LD[0-9]{4}$", RegexOptions.Compiled);
		/// <summary>
		/// Update duration form, e.g. "...UD0365LD0000": the last ten characters are "0365LD0000",
		/// and Substring(Length-10, 4) gives "0365", so updates end 365 days after activation.
		/// </summary>
		private static readonly Regex UPDATEDURATIONREGEX_DURATION = new Regex (@".*UD[0-9]{4}LD[0-9]{4}$", RegexOptions.Compiled);

		//Added for lc update
		private readonly DateTime? endDateForUpdates = null;
		/// <summary>
		/// Set by parseLicenseEndDateFromKey and recomputed on every check; getDaysLeft reads its
		/// Value.
		/// </summary>
		private DateTime? licenseEndDate = null;

		/// <summary>
		/// Shared by every checksum derivation; comparisons against stored checksums only succeed
		/// if encrypt returns the same output for the same inputs.
		/// </summary>
		private static readonly Encryptor ENCRYPTOR = new Encryptor ();
		private static readonly Boolean ALLOW_USB_LICENSE_KEYS = true;
		private static readonly Boolean ENABLE_DYNAMIC_LICENSE_DURATION = true;
		/// <summary>
		/// When false, expired end dates and an INVALID registry record are ignored by checks and
		/// by register.
		/// </summary>
		public static Boolean CHECK_LICENSE_EXPIRATION = false;
		/// <summary>
		/// Days added to the activation date when the key gives no usable duration; a negative
		/// value means no end (DateTime.MaxValue), and 0 makes the end date equal to the activation
		/// date, so getDaysLeft returns 0.
		/// </summary>
		private static int FALLBACK_TRIALDURATION = 0;

		/// <summary>
		/// checkLicense holds this lock, so concurrent checks through any instance run one at a
		/// time.
		/// </summary>
		private static readonly object LOCKOBJECT = new object ();

		//Singleton pattern
		private static License instance = null;
		/// <summary>
		/// Value names inside the per-key registry subkey: the activation timestamp and its
		/// checksum.
		/// </summary>
		private static String REGISTEREDKEY = "Registered";
		private static String CHECKSUMKEY = "Checksum";

		/// <summary>
		/// Hardware IDs are cached for the process; a failed lookup stores "" so it is not retried.
		/// </summary>
		private static String SYSID1 = null;
		private static String SYSID2 = null;
		private static String SYSID3 = null;
		private static String SYSID4 = null;

		/// <summary>
		/// May be replaced by checkLicenseFile with the path of a license file found on a removable
		/// drive.
		/// </summary>
		private string LICENSEFILE;
		private String softwareID;
		private String versionNr;

		/// <summary>
		/// Every CryptoWriter and CryptoReader here derives its key and vector from this pair, so
		/// the files each method writes can be read by LicenseFile.
		/// </summary>
		public static readonly Int32 SEED1 = -709099972;
		public static readonly Int32 SEED2 = 1908397704;

		/// <summary>
		/// When set, register sends and stores this value instead of the ID built from this
		/// machine's hardware.
		/// </summary>
		private readonly String FIXED_MACHINE_CHECKSUM;

		/// <summary>
		/// If a license file already exists, its key is parsed for update and license end dates;
		/// getActivationDate writes the current time into the registry when no activation date is
		/// stored yet.
		/// </summary>
		private License (string softwareID, string licenseFilePath, string versionNr, String fixedMachineChecksum = null)
		{
			this.softwareID = softwareID;
			this.LICENSEFILE = licenseFilePath;
			this.FIXED_MACHINE_CHECKSUM = fixedMachineChecksum;
			this.versionNr = versionNr;
			License.instance = this;

			DateTime? date ;

			String licenseKey = this.getLicenseKey();
			if (licenseKey != null)
			{
				if (tryParseUpdateEndDateFromLicenseKey(licenseKey, out date))
				{
					this.endDateForUpdates = date;
				}
				this.licenseEndDate = parseLicenseEndDateFromKey(licenseKey, getActivationDate(licenseKey));
			}
		}

		/// <summary>
		/// Builds an instance without running any check, though the constructor still reads the
		/// file and registry.
		/// </summary>
		public static License buildLicenseForUnitTesting(string softwareID, string licenseFilePath, string versionNr)
		{
			return new License (softwareID, licenseFilePath, versionNr);
		}

		/// <summary>
		/// Lite gets -1, meaning unlimited; every other type gets 0, meaning the license ends on
		/// the activation date when the key has no duration.
		/// </summary>
		public static void setDefaultFallbackLicenseDuration(SoftwareVersionType version)
		{
			FALLBACK_TRIALDURATION = version == SoftwareVersionType.Lite ? -1 : 0;
		}

		/// <summary>
		/// Any failure, including no reachable service or a checksum mismatch, is reported as
		/// WRONGSERIAL.
		/// </summary>
		internal static global::License.RegistrationResult Register(String serial, String softwareID, String licensePath, String productVersionNr)
		{
			License l = new License (softwareID, licensePath, productVersionNr);
			LicenseFile f;
			bool registered = l.register (serial, softwareID, out f, true, licensePath);
			if (registered) {
				return global::License.RegistrationResult.SUCCESS;
			}
			return global::License.RegistrationResult.WRONGSERIAL;
		}

		/// <summary>
		/// Uses an empty version, the given machine checksum and only the internal service address;
		/// the out instance lets the caller read the resulting dates.
		/// </summary>
		public static Boolean registerFromLicenseManager(String serial, String softwareID, String licensePath, String fixedMachineID, out License license)
		{
			license = new License (softwareID, licensePath, "", fixedMachineID);
			LicenseFile f;
			return license.register (serial, softwareID, out f, true, licensePath, Util.getTELVOTROInternalRegServiceIP());
		}

		public static void setFallbackLicenseDuration(Int32 inDays)
		{
			FALLBACK_TRIALDURATION = inDays;
		}

		/// <summary>
		/// The expiry step re-reads the key and activation date from file and registry; on zero
		/// days left it rewrites the registry checksum, so later checks see the record as INVALID.
		/// </summary>
		private LicenseResult checkLicense()
		{
			LicenseResult result = LicenseResult.WRONG;
			lock (LOCKOBJECT) {
				LicenseFile det = null;
				result = this.checkLicenseFile (softwareID, LICENSEFILE, out det);
				if (result == LicenseResult.VALID && CHECK_LICENSE_EXPIRATION) {
					licenseEndDate = this.parseLicenseEndDateFromKey (getLicenseKey (), getActivationDate ());
					if (this.getDaysLeft () > 0) {
						result = LicenseResult.VALID;
					} else {
						result = LicenseResult.EXPIRED;
						this.InvalidateLicense ();
					}
				}
			}
			return result;
		}

		//	Added for Lc update
		public DateTime? LicenseEndDate
		{
			get
			{
				return licenseEndDate;
			}
		}

		//Added for LC update
		public DateTime? UpdatesEndDate
		{
			// Non-null only when the key carries a "UD" segment; it is set once in the
			// constructor, and IsPerpetual depends on it.
			get
			{
				return endDateForUpdates;
			}
		}

		/// <summary>
		/// Precedence: fixed end date, then a trailing "LD" duration above zero, then the fallback.
		/// For example, a key ending "LD0030" activated at time T ends at T plus 30 days, while
		/// "LD0000" falls through to FALLBACK_TRIALDURATION. The result is also stored in
		/// licenseEndDate.
		/// </summary>
		private DateTime? parseLicenseEndDateFromKey(string serialKey, DateTime activationDate)
		{
			DateTime? result = null;

			if (ENABLE_DYNAMIC_LICENSE_DURATION && serialKey != null)
			{
				// use fixed end date from license key?
				DateTime? date;
				if (tryParseFixedEndDateFromLicenseKey(serialKey, out date))
				{
					result = date;
				}
				else if (TRIALDURATIONREGEX.IsMatch(serialKey))
				{
					string strInt = serialKey.Substring(serialKey.Length - 4, 4);
					Int32 durationInDays = 0;
					if (Int32.TryParse(strInt, out durationInDays) && durationInDays>0)
					{
						result = activationDate.AddDays(durationInDays);
					}
				}
			}

			if (!result.HasValue)
			{
				if (ENABLE_DYNAMIC_LICENSE_DURATION)
				{
					if (FALLBACK_TRIALDURATION >= 0)
					{
						result = activationDate.AddDays(FALLBACK_TRIALDURATION);
					}else
					{
						result = DateTime.MaxValue;
					}
				}else
				{
					result = DateTime.MaxValue;
				}
			}

			this.licenseEndDate = result;
			return this.licenseEndDate;
		}

		/// <summary>
		/// An impossible date such as month 13 makes ParseExact throw, so this returns false and
		/// the caller uses the trailing "LD" digits as a duration instead.
		/// </summary>
		private bool tryParseFixedEndDateFromLicenseKey(String licenseKey, out DateTime? date)
		{
			date = null;

			if (!string.IsNullOrEmpty(licenseKey) && LICENSEENDDATEREGEX.IsMatch(licenseKey))
			{
				try
				{
					string licStrDate = licenseKey.Substring(licenseKey.Length - 14, 8);
					CultureInfo provider = new CultureInfo("en-US");
					date = DateTime.ParseExact(licStrDate, "yyyyMMdd", provider);
					return true;
				}catch
				{
					date = null;
				}
			}
			return false;
		}

		/// <summary>
		/// The date form is tried before the duration form. Parse errors are swallowed and yield
		/// false. The duration form reads the activation date, which may write one into the
		/// registry.
		/// </summary>
		private bool tryParseUpdateEndDateFromLicenseKey(String licenseKey, out DateTime? updateEndDate)
		{
			updateEndDate = null;

			if (!string.IsNullOrEmpty (licenseKey)) {
				try{
					if (UPDATEDURATIONREGEX_DATE.IsMatch (licenseKey)) { //Only updates
						string licStrDate = licenseKey.Substring (licenseKey.Length - 14, 8); //New Approch key after LD#### 8 digits are the date
						CultureInfo provider = new CultureInfo ("en-US");
						updateEndDate = DateTime.ParseExact (licStrDate, "yyyyMMdd", provider);
					} else if (UPDATEDURATIONREGEX_DURATION.IsMatch (licenseKey)) {
						DateTime activationDate = getActivationDate (licenseKey);
						string licStrDuration = licenseKey.Substring (licenseKey.Length - 10, 4); //New approch duration starts after the LD_ key
						int dur = int.Parse (licStrDuration);
						activationDate = activationDate.AddDays (dur);
						updateEndDate = activationDate;
					}

					return updateEndDate.HasValue;
				}catch
				{
				}
			}

			return false;
		}

		//For Lc Update added
		public Boolean IsExpiredPerpetual
		{
			get
			{
				if (this.IsPerpetual) {
					// Adding one day keeps the license unexpired for the whole end day; it expires
					// from the next midnight onward.
					return endDateForUpdates.Value.AddDays (1) < Now;
				}
				return false;
			}
		}

		//For Lc Update added
		public Boolean IsPerpetual
		{
			get
			{
				return this.endDateForUpdates != null;
			}
		}

		/// <summary>
		/// Holds the most recently constructed instance unless it is assigned;
		/// DeactivateLicenseAndSafeReceipt invalidates through it.
		/// </summary>
		public static License Instance { 
			get { 
				return instance; 
			} 
			set {
				instance = value;
			} 
		}

		private void setExpirationDate(String licenseKey, String softwareID, String date)
		{
			// The task is not awaited, so registration continues without knowing whether the
			// server received the date.
			Task.Factory.StartNew(() => this.threadSetExpirationDate(licenseKey, softwareID, date));
		}

		/// <summary>
		/// Endpoints are tried in order until one call completes without throwing; if all fail,
		/// nothing is reported.
		/// </summary>
		private void threadSetExpirationDate(String licenseKey, String softwareID, String date)
		{
			String[] serviceIPs = Util.getAvailableRegServiceIPS();
			Boolean done = false;

			for (int ipIndex= 0; ipIndex< serviceIPs.Length && !done; ipIndex++)
			{
				try{
					TELVOTRORegistrationServiceClient service = new TELVOTRORegistrationServiceClient("BasicHttpBinding_IBGSRegistrationService", serviceIPs[ipIndex]);
					service.setExpirationDate(licenseKey, softwareID, date);
					done = true;
				}catch{
				}
			}
		}

		internal Boolean register(String licenseKey, String softwareID, out LicenseFile licenseInfo, bool createFile = true, String licenseFileDest = null, String serviceIP = null)
		{
			// Both values are trimmed before use, so the stored key and the checksums ignore
			// surrounding spaces.
			licenseKey = licenseKey.Trim();
			softwareID = softwareID.Trim();
			// The USB drive ID is never used here; an empty hardware ID skips everything and
			// returns false.
			String sysID = getMachineID(softwareID, false);
			if (String.IsNullOrEmpty(sysID) == false)
			{
				String encryptedSoftwareHardwareID = FIXED_MACHINE_CHECKSUM != null ? FIXED_MACHINE_CHECKSUM : buildEncryptedSoftwareHardwareID(softwareID, sysID);

				//Remote Service
				string[] serviceIPs = new string[] { serviceIP };
				// A given serviceIP limits registration to that single endpoint; otherwise Util
				// supplies the list.
				if(serviceIP == null)
				{
					serviceIPs = Util.getAvailableRegServiceIPS();
				}

				TELVOTRORegistrationServiceClient[] services = new TELVOTRORegistrationServiceClient[serviceIPs.Length];
				for (int i = 0; i < serviceIPs.Length; i++) {
					services[i] = new TELVOTRORegistrationServiceClient ("BasicHttpBinding_IBGSRegistrationService", serviceIPs [i]);
				}

				String serverCheckSum = null;
				Boolean success = false;

				//Check Registery Consistency: ActivationDate, ChecksumKey for LicenseKey 
				RegistryStatus registryStatus = this.validateRegistryConsistency(licenseKey, this.softwareID);
				// A tampered or invalidated registry record blocks re-registration before any
				// server is contacted, but only while expiry checking is on.
				if (registryStatus == RegistryStatus.INVALID && CHECK_LICENSE_EXPIRATION)
				{
					licenseInfo = null;
					return false;
				}

				for (int i = 0; i < services.Length && !success; i++) {
					TELVOTRORegistrationServiceClient service = services [i];
					try {
						// The reply is split on '|': element 0 is the server checksum, and element
						// 1, if present and non-empty, is the activation timestamp.
						string[] regResult = service.registerNew201811 (licenseKey, softwareID, encryptedSoftwareHardwareID, versionNr).Split('|');
						serverCheckSum = regResult[0];
						string activationDate = Util.getTimeStampString ();
						if(regResult.Length>1 && !String.IsNullOrEmpty(regResult[1]))
						{
							activationDate = regResult[1];
						}

						// NOT_SET stores the new date with its checksum; INCOMPLETE rebuilds the
						// checksum over the stored date; VALID and INVALID records are left
						// unchanged.
						if (registryStatus == RegistryStatus.NOT_SET)
						{
							//Save Activation Date if it is not set
							this.setActivationDateNewWithChecksum(licenseKey, activationDate);
						}else if (registryStatus == RegistryStatus.INCOMPLETE)
						{
							String registryActivationDate = null;
							if (this.tryGetActivationDateFromRegistry(licenseKey, out registryActivationDate))
							{
								this.setActivationDateNewWithChecksum(licenseKey, registryActivationDate);
							}
						}

						//Check End Date
						DateTime activationDateTime = this.getActivationDate(licenseKey); //Needed for end date parsing and end date check
						// Read back from the registry, so an activation date stored earlier wins
						// over the server's date.
						licenseEndDate = parseLicenseEndDateFromKey(licenseKey, activationDateTime);

						//Send License Expiration Date to Server
						if(this.licenseEndDate != null)
						{
							this.setExpirationDate(licenseKey, softwareID, licenseEndDate.Value.ToString("yyyy-MM-dd"));
						}

						success = true;

					} catch {
						success = false;
					}
					finally {
						// Each client is closed whether its call succeeded or threw; the loop
						// stops at the first success.
						service.Close();
					}
				}

				// Success of the service call is not enough: the checksum computed here must equal
				// the server's. If every service failed, serverCheckSum is null and this fails.
				var licenseCheckSum = buildEncryptedLicenseCheckSum(licenseKey, encryptedSoftwareHardwareID);

				String destination = licenseFileDest != null ? licenseFileDest : LICENSEFILE;
				if (licenseCheckSum.Equals (serverCheckSum)) {
					string now = Util.getTimeStampString ();
					// With createFile false, only the in-memory LicenseFile is returned; its
					// activation date is the local time now, not the server's.
					if(createFile){
					writeLicenseFile(destination, licenseKey, serverCheckSum, encryptedSoftwareHardwareID, now);
					}
					licenseInfo = new LicenseFile (licenseKey, serverCheckSum, encryptedSoftwareHardwareID, now);
					return true;
				}
			}
			licenseInfo = null;
			return false;
		}

		/// <summary>
		/// The order of the four lines must match the order in which LicenseFile reads them.
		/// </summary>
		private static void writeLicenseFile(String path, String licenseKey, String serverCheckSum, String machineChecksum, String activationDate)
		{
			CryptoWriter writer = new CryptoWriter (getKey (SEED1), getVector (SEED2), path);
			writer.WriteLine (licenseKey);
			writer.WriteLine (serverCheckSum);
			writer.WriteLine (machineChecksum);
			writer.WriteLine (activationDate);
			writer.Close ();
		}

		/// <summary>
		/// Returns true once the receipt is written and closed, even if deleting the license file
		/// fails; the receipt is encrypted with the same key as license files.
		/// </summary>
		public Boolean DeactivateLicenseAndSafeReceipt(String dest)
		{
			CryptoWriter writer = null;
			Boolean complete = false;
			try{
				writer = new CryptoWriter (getKey (SEED1), getVector (SEED2), dest);
				String machineID = getMachineID (softwareID, false);
				String machineChecksum = buildEncryptedSoftwareHardwareID (softwareID, machineID);
				writer.WriteLine ("License Deactivation");
				writer.WriteLine ("Serial Key: " + this.getLicenseKey());
				writer.WriteLine ("Machine ID: " + machineChecksum);
				writer.WriteLine ("Time Stamp: " + Now.ToString ("yyyy-MM-dd hh:mm:ss"));

				// Invalidates through the static Instance, which is the last constructed License
				// and not necessarily this one.
				Instance.InvalidateLicense ();
				writer.Close ();
				writer = null;
				complete = true;

				try{
					File.Delete (LICENSEFILE);
				}catch
				{
				}

			}catch
			{
				complete = false;
			}
			finally{
				if (writer != null) {
					writer.Close ();
				}
			}

			return complete;
		}

		/// <summary>
		/// Replaces the stored checksum with one built from the DateTime.MinValue stamp, so
		/// validateRegistryConsistency reports INVALID for any stored date with a different stamp.
		/// Errors are ignored.
		/// </summary>
		public void InvalidateLicense()
		{
			String licenseKey = this.getLicenseKey();

			if (licenseKey != null) {
				try{
					String timeStamp = Util.getTimeStampString(DateTime.MinValue);
					String checksum = buildActivationDateChecksum(licenseKey, softwareID, timeStamp);
					this.setRegistryEntry (CHECKSUMKEY, checksum, licenseKey);
				}catch
				{
				}
			}
		}

		public int getDaysLeft()
		{
			// Rounds partial days up and never returns less than 0: 1.2 days left gives 2, and
			// -0.5 gives 0. licenseEndDate must already be set.
			return Math.Max (0, (int)Math.Ceiling(licenseEndDate.Value.Subtract (Now).TotalDays));
		}

		public DialogResult ShowTrialMessage(String softwareName)
		{
			// The dialog appears only when expiry checking is on and TrialForm.ShowTrialForm
			// agrees; otherwise OK is returned without any UI.
			if (CHECK_LICENSE_EXPIRATION && TrialForm.ShowTrialForm ()) {
				TrialForm t = new TrialForm (softwareName);
				return t.ShowDialog ();
			}
			return DialogResult.OK;
		}

		/// <summary>
		/// Writes the date, then a checksum over that date, both under the subkey for this license
		/// key.
		/// </summary>
		private void setActivationDateNewWithChecksum(String licenseKey, String timeStamp)
		{
			this.setRegistryEntry (REGISTEREDKEY, timeStamp, licenseKey);
			String checksum = buildActivationDateChecksum(licenseKey, softwareID, timeStamp);
			this.setRegistryEntry (CHECKSUMKEY, checksum, licenseKey);
		}

		public DateTime getActivationDate()
		{
			return getActivationDate (this.getLicenseKey ());
		}

		//entry is only written once
		private DateTime getActivationDate(string licenseKey)
		{
			// Reads the registry date; when no date is stored, the current time is written and
			// read back, so the first call for a key fixes its activation date.
			string date = null;
			if (tryGetActivationDateFromRegistry (licenseKey, out date)) {
				try{
					return Util.parseDateTimeStampString (date);
				}catch
				{
					return getActivationDate(licenseKey);
				}
			} 
			//Impossible to reach normally
			setActivationDateNewWithChecksum(licenseKey, Util.getTimeStampString());
			return getActivationDate(licenseKey);
		}

		private static Boolean validate(String licenseKey, String softwareID, String timestamp, String activationDateChecksum)
		{
			// A missing timestamp fails validation; otherwise the checksum is rebuilt and
			// compared.
			return timestamp != null && buildActivationDateChecksum(licenseKey, softwareID, timestamp).Equals(activationDateChecksum);
		}

		private static String buildActivationDateChecksum(String licenseKey, String softwareID, String timestamp)
		{
			// Encrypts the key with the software ID, then uses that as the second argument when
			// encrypting the timestamp, tying the date to both key and product.
			return ENCRYPTOR.encrypt (timestamp, ENCRYPTOR.encrypt (licenseKey, softwareID));
		}

		/// <summary>
		/// Reads the file on every call; the result is null when there is no path, no file, or an
		/// unreadable file.
		/// </summary>
		public String getLicenseKey()
		{
			if (LICENSEFILE != null && File.Exists (LICENSEFILE)) {
				return new LicenseFile (LICENSEFILE).LicenseKey;
			}
			return null;
		}

		/// <summary>
		/// True only if every character is an ASCII letter or digit; an empty key returns true.
		/// </summary>
		public static Boolean precheckKey(String key)
		{
			Boolean prechecked = true;
			for (int i = 0; i < key.Length; i++) {
				prechecked = prechecked && (
								((key[i] >= 'A') && (key[i] <= 'Z')) || 
								((key[i] >= 'a') && (key[i] <= 'z')) || 
								((key[i] >= '0') && (key[i] <= '9'))
							);
			}
			return prechecked;
		}

		/// <summary>
		/// Runs up to two passes: first the given path, then a removable drive. If no drive license
		/// fits, the second pass checks the same file again. It stops at the first VALID result,
		/// and any exception becomes MISSING_FILE.
		/// </summary>
		internal LicenseResult checkLicenseFile(String softwareID, String file, out LicenseFile licenseFile)
		{
			LicenseResult result = LicenseResult.WRONG;
			String activationDate = null;
			licenseFile = null;

			String sysID = null , usbPath = null;
			bool[] usbOptions = new bool[] { false, true } ;
			foreach (bool tryUsb in usbOptions) {
				if (tryUsb && tryGetUSBKeyID (softwareID, out sysID, out usbPath)) {
					file = usbPath;
				}
				if (File.Exists (file)) {
					try {
						licenseFile = new LicenseFile (file);
						if(licenseFile.Valid == false)
						{
							// Routes an unreadable file into the catch below, which reports
							// MISSING_FILE.
							throw new Exception ("");
						}
						// Remembering the path lets getLicenseKey and deactivation use the file
						// that actually loaded.
						LICENSEFILE = file;

						String licenseKey = licenseFile.LicenseKey;

						activationDate = licenseFile.ActivationDate;
						RegistryStatus status = validateRegistryConsistency(licenseKey, softwareID);
						// An empty registry record is seeded from the file's date; INVALID means
						// EXPIRED only while expiry checking is on; INCOMPLETE gets its checksum
						// rebuilt.
						if (!String.IsNullOrEmpty (activationDate) && status == RegistryStatus.NOT_SET)
						{
							this.setActivationDateNewWithChecksum(licenseKey, activationDate);
						}else if (status == RegistryStatus.INVALID && CHECK_LICENSE_EXPIRATION)
						{
							result = LicenseResult.EXPIRED;
						}else if (status == RegistryStatus.INCOMPLETE)
						{
							if (this.tryGetActivationDateFromRegistry(licenseKey, out activationDate))
							{
								this.setActivationDateNewWithChecksum(licenseKey, activationDate);
							}
						}
						// Computed even when the result is already EXPIRED; if no date is stored,
						// getActivationDate stores the current time.
						licenseEndDate = parseLicenseEndDateFromKey(licenseKey, this.getActivationDate(licenseKey));

						if (result != LicenseResult.EXPIRED) {
							result = checkLicense (licenseFile, softwareID, tryUsb);
						}
					} catch {
						result = LicenseResult.MISSING_FILE;
					}
				} else {
					result = LicenseResult.MISSING_FILE;
				}

				if (result == LicenseResult.VALID) {
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Every expiry and receipt time is read through this property.
		/// </summary>
		internal static DateTime Now
		{
			get{
				return DateTime.Now;
			}
		}

		/**
		 * Try to load a license key from an USB stick
		 */
		private static Boolean tryGetUSBKeyID(String softrwareID, out String sysID, out String licensePath)
		{
			sysID = null;
			licensePath = null;
			try{
				if (ALLOW_USB_LICENSE_KEYS) {
					// Only removable drives are scanned, and only the root folder for *.bgl files;
					// the first file matching this product and that drive's ID wins.
					DriveInfo[] allDrives = DriveInfo.GetDrives ();

					foreach (DriveInfo d in allDrives) {
						try{
							if (d.DriveType != DriveType.Removable)
								continue; 
							string root = d.RootDirectory.FullName;
							string[] files = Directory.GetFiles(root, "*.bgl");
							foreach(string file in files)
							{
								String licenseName = file;
								// The drive ID from Util stands in for the hardware ID, so a
								// license file on the stick is bound to that stick.
								string drive = Util.getDriveID(d.Name[0]);
								if (doesLicenseFileFitToProduct(file, softrwareID, drive))
								{
									licensePath = licenseName;
									sysID = drive;
									return true;
								}
							}
						}catch{
						}
					}
				}
			}catch
			{
			}


			return false;
		}

		private static Boolean doesLicenseFileFitToProduct(String licenseFile, String softwareID, String machineID)
		{
			LicenseFile file = new LicenseFile (licenseFile);
			if (file.Valid) {
				string encMachineIDKey = buildEncryptedSoftwareHardwareID (softwareID, machineID);
				string licCheckKey = buildEncryptedLicenseCheckSum (file.LicenseKey, encMachineIDKey);
				// Runs the same two comparisons as checkLicense, using the drive ID as the machine
				// ID.
				return licCheckKey.Equals (file.ServerChecksum) && encMachineIDKey.Equals (file.EncryptedMachineID);
			}
			return false;
		}


		private static string buildEncryptedSoftwareHardwareID(string softwareID, string machineID)
		{
			// Encrypts the software ID with null, then uses the hardware ID as the second
			// argument, so the result changes if either one changes.
			return ENCRYPTOR.encrypt(ENCRYPTOR.encrypt(softwareID, null), machineID);
		}

		private static string buildEncryptedLicenseCheckSum(string licenseKey, string encryptedSoftwareHardwareID)
		{
			// The license key is encrypted with the software-hardware ID; register compares this
			// value with the server's checksum.
			return ENCRYPTOR.encrypt (licenseKey, encryptedSoftwareHardwareID);
		}

		internal LicenseResult checkLicenseFile(String licenseFilePath, out LicenseFile licenseFile)
		{
			return checkLicenseFile (this.softwareID, licenseFilePath, out licenseFile);
		}

		private static LicenseResult checkLicense(LicenseFile licenseFile, String softwareID, Boolean tryUSBKey)
		{
			// With tryUSBKey set and a fitting drive found, the drive ID replaces the hardware ID.
			LicenseResult result = LicenseResult.WRONG;
			String sysID = getMachineID (softwareID, tryUSBKey);

			if (licenseFile.Valid) {
				string encSoftwareHardwareID = buildEncryptedSoftwareHardwareID (softwareID, sysID);
				// VALID needs both matches: the recomputed ID must equal the stored one, and the
				// checksum derived from the key and that ID must equal the stored server checksum,
				// so a file copied to other hardware gives WRONG.
				result = buildEncryptedLicenseCheckSum (licenseFile.LicenseKey, encSoftwareHardwareID).Equals (licenseFile.ServerChecksum)
					&& encSoftwareHardwareID.Equals (licenseFile.EncryptedMachineID) ? LicenseResult.VALID : LicenseResult.WRONG;
			} else {
				result = LicenseResult.WRONG;
			}

			return result;
		}
			
		/// <summary>
		/// Writes an encrypted request file with the key, the software ID and this machine's
		/// encrypted ID, then opens it once with a reader and closes it again.
		/// </summary>
		public static void createRegistrationFile(String key, String softwareID, String dest)
		{
			getSystemID1 ();
			String sysID = getMachineID(softwareID, false);

			String encryptedSW = buildEncryptedSoftwareHardwareID(softwareID, sysID);

			var writer = new CryptoWriter (getKey (SEED1), getVector (SEED2), dest);
			writer.WriteLine (key);
			writer.WriteLine (softwareID);
			writer.WriteLine (encryptedSW);
			writer.Flush ();
			writer.Close ();

			CryptoReader reader = new CryptoReader (getKey (SEED1), getVector (SEED2), dest);
			reader.Close ();
		}

		//return true if value has been found
		internal Boolean tryGetActivationDateFromRegistry(string licenseKey, out string timestamp)
		{
			// False when the subkey is missing or has no Registered value.
			timestamp = null;
			if (hasRegistrySubKey (licenseKey)) {
				timestamp = getRegistryEntry (REGISTEREDKEY, licenseKey);
			} 
			return timestamp != null;
		}

		internal Boolean tryGetChecksumFromRegistry(string licenseKey, out string checksum)
		{
			checksum = null;
			if (hasRegistrySubKey (licenseKey)) {
				checksum = getRegistryEntry (CHECKSUMKEY, licenseKey);
			} 
			return checksum != null;
		}

		internal enum RegistryStatus { NOT_SET = 0 , INCOMPLETE = 1, VALID = 2, INVALID = 3};
		/// <summary>
		/// Date and matching checksum give VALID; date with a different checksum gives INVALID;
		/// date without checksum gives INCOMPLETE; no date gives NOT_SET.
		/// </summary>
		internal RegistryStatus validateRegistryConsistency(string licenseKey, string softwareID)
		{
			string timestamp, checksum;
			if (this.tryGetActivationDateFromRegistry(licenseKey, out timestamp)) {
				if (this.tryGetChecksumFromRegistry (licenseKey, out checksum)) {
					if (validate (licenseKey, softwareID, timestamp, checksum))
						return RegistryStatus.VALID;
					return RegistryStatus.INVALID;
				}
				return RegistryStatus.INCOMPLETE;
			}
			return RegistryStatus.NOT_SET;
		}

		private String getRegistryEntry(string key, String licenseKey)
		{
			String result = null;
			// Opened read-only; a missing subkey or value yields null.
			using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(getSubKey(licenseKey), false))
			{
				if (rkey != null && rkey.GetValue (key) != null) {
					result = rkey.GetValue (key).ToString();
				}

			}
			return result;
		}

		private Boolean hasRegistrySubKey(String licenseKey)
		{
			Boolean hasKey = false;
			using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(getSubKey(licenseKey), false))
			{
				hasKey = rkey != null;
			}
			return hasKey;
		}

		private void setRegistryEntry(string key, String value, String licenseKey)
		{
			// CreateSubKey opens the subkey writable, creating it first if needed.
			using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(getSubKey(licenseKey), true))
			{
				if (rkey != null) {
					rkey.SetValue (key, value);
				}
			}
		}

		private String getSubKey(String licenseKey)
		{
			// Prefix "S" is added outside trial mode. The rest derives from the license key, the
			// software ID and the hardware ID, so changed hardware or a changed trial flag points
			// to another subkey, which reads as NOT_SET.
			String product = (TrialForm.ISTRIAL ? "" : "S");
			product += ENCRYPTOR.encrypt (licenseKey, ENCRYPTOR.encrypt (softwareID, getMachineID(softwareID, false)));
			return "SOFTWARE\\Classes\\" + product + "\\";
		}

		private static String getMachineID (String softwareID, Boolean tryUSBKey)
		{
			String sysID, path;
			// A drive ID replaces the hardware ID only when USB lookup is requested and a fitting
			// license file is found.
			if (tryUSBKey && tryGetUSBKeyID (softwareID, out sysID, out path)) {
				return sysID;
			}
			getSystemID1();
			getSystemID2 ();
			getSystemID3 ();
			getSystemID4 ();

			// Concatenates processor ID, C: volume serial and baseboard serial, skipping empty
			// parts; the MAC address is gathered but not included. If every part is empty, the
			// result is "", which register treats as failure.
			String result = "";

			//Added SystemID2 because a separate computer may have the same Processor-ID
			if (!String.IsNullOrEmpty (SYSID1)) {
				result = SYSID1;
			}
			if (!String.IsNullOrEmpty (SYSID2)) {
				result = result + SYSID2;
			}
			//Changed from 3 to 4 because some networks adapters generate a virtual MAC 
			if (!String.IsNullOrEmpty (SYSID4)) {
				result = result + SYSID4;
			}
			return result;
		}

		//Processor ID
		private static void getSystemID1()
		{
			// Takes the first processor with a non-empty ProcessorId; a WMI error stores "".
			if (SYSID1 == null) {
				try {
					ManagementClass managClass = new ManagementClass ("Win32_Processor");
					ManagementObjectCollection managCollec = managClass.GetInstances ();
					foreach (ManagementObject managObj in managCollec) {
						if (managObj != null && managObj ["ProcessorId"] != null) {
							SYSID1 = managObj ["ProcessorId"].ToString ();
							if (SYSID1 != string.Empty) {
								break;
							}
						}
					}
				} catch {
					SYSID1 = "";
				}
			}
		}

		//VolumeSerial
		private static void getSystemID2()
		{
			if (SYSID2 == null) {
				try {
					// Reads the serial of volume C: only; a missing drive or property stores "".
					ManagementObject disk = new ManagementObject ("win32_logicaldisk.deviceid=\"C:\"");
					disk.Get ();
					SYSID2 = disk ["VolumeSerialNumber"].ToString ();
				} catch {
					SYSID2 = "";
				}
			}
		}

		//MACAdress
		private static void getSystemID3()
		{
			if (SYSID3 == null) {
				try {
					ManagementClass managClass = new ManagementClass ("Win32_NetworkAdapterConfiguration");
					ManagementObjectCollection managCollec = managClass.GetInstances ();
					foreach (ManagementObject managObj in managCollec) {
						if (managObj != null && managObj ["MacAddress"] != null) {
							// Colons are removed from the MAC; the first non-empty address wins.
							SYSID3 = managObj ["MacAddress"].ToString ().Replace (":", "");
							if (SYSID3 != string.Empty) {
								break;
							}
						}
					}
				} catch (Exception) {
					SYSID3 = "";
				}
			}
		}

		private static void getSystemID4()
		{
			if (SYSID4 == null) {
				try {
					ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
					// There is no break, so the last baseboard returned supplies the serial.
					foreach (var search in searcher.Get()) {
						SYSID4 = search["SerialNumber"].ToString();
					}

				} catch (Exception) {
					SYSID4 = "";
				}
			}
		}

		private static byte[] getKey(Int32 seed)
		{
			// System.Random with a fixed seed yields the same sequence, so every call with SEED1
			// returns the same 32-byte key.
			byte[] key =  new byte[32];
			Random r = new Random (seed);
			for (byte i = 1; i <= key.Length; i++) {
				key[i-1] = (byte)r.Next(255);
			}
			return key;
		}

		private static byte[] getVector(Int32 seed)
		{
			// Built the same way as getKey, giving a fixed 16-byte vector for SEED2.
			byte[] vector =  new byte[16];
			Random r = new Random (seed);
			for (byte i = 1; i <= vector.Length; i++) {
				vector[i-1] = (byte)r.Next(255);
			}
			return vector;
		}

		/// <summary>
		/// Holds the four lines of a license file in the order writeLicenseFile writes them.
		/// </summary>
		internal class LicenseFile
		{
			public readonly String LicenseKey;
			public readonly String ServerChecksum;
			public readonly String EncryptedMachineID;
			public readonly String ActivationDate;

			public readonly Boolean Valid;

			/// <summary>
			/// Valid only records that opening and the four reads did not throw, so a short file
			/// can be Valid with null fields.
			/// </summary>
			public LicenseFile(String file)
			{
				CryptoReader reader = null;
				try{
					reader = new CryptoReader (getKey (SEED1), getVector (SEED2), file);
					LicenseKey = reader.ReadLine ();
					ServerChecksum = reader.ReadLine ();
					EncryptedMachineID = reader.ReadLine ();
					ActivationDate = reader.ReadLine ();

					Valid = true;
				}catch{
					Valid = false;
				} finally {
					if (reader != null) {
						reader.Close ();
					}
				}
			}

			internal LicenseFile(String licenseKey, String serverChecksum, String encryptedMachineID, String activationDate)
			{
				this.LicenseKey = licenseKey;
				this.ServerChecksum = serverChecksum;
				this.EncryptedMachineID = encryptedMachineID;
				this.ActivationDate = activationDate;

				// An in-memory record is Valid only when all four values are non-empty.
				this.Valid = (!string.IsNullOrEmpty(LicenseKey) && !string.IsNullOrEmpty(ServerChecksum) && !string.IsNullOrEmpty(EncryptedMachineID) && !string.IsNullOrEmpty(ActivationDate));
			}

			public String LicenseInfoString {
				get{
					// Joins key, server checksum and machine ID with '-', leaving out the
					// activation date.
					return LicenseKey + "-" + ServerChecksum + "-" + EncryptedMachineID;
				}
			}

		}
	}

}
