/*
 * Exercises the licence library through its public calls: checking licence files, building
 * licences from serials whose tails set licence and update periods, invalidation, deactivation
 * receipts, trial messages, timestamps, the encrypted file classes and registration against a
 * separately started server process. Registration request files serve as licence files the library
 * can read without any server. Each test gets its own temporary directory and random software ID,
 * and the constructor resets the library's static settings, since static fields outlive each test
 * instance.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CryptoStream_NS;
using EnvironmentVariables;
using LicenseNS;
using Xunit;

namespace LicenseTests
{
	using License = LicenseNS.License;

	//One class, so that tests of the library's static settings run one after another
	public class LicenseTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets a fresh directory and
		/// software ID and none sees another's licence data.
		/// </summary>
		private readonly String dir = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
		private readonly String softwareID = "App" + Guid.NewGuid ().ToString ("N");

		public LicenseTests ()
		{
			Directory.CreateDirectory (dir);
			License.CHECK_LICENSE_EXPIRATION = false;
			TrialForm.ISTRIAL = false;
			// Reset because LicensePeriod_FixedEndDateAndFallbacks changes the fallback duration.
			License.setFallbackLicenseDuration (0);
		}

		public void Dispose()
		{
			// Recursive, so the licence, request and receipt files written by the test go too.
			Directory.Delete (dir, true);
		}

		//A licence file that the library reads but that no server issued: the registration request
		private String requestFile(String key)
		{
			// The file is named after the serial, so two request files in one test never overwrite
			// each other.
			String path = Path.Combine (dir, key + ".lic");
			License.createRegistrationFile (key, softwareID, path);
			return path;
		}

		private static String serial(String tail)
		{
			// Letters and digits only, so precheckKey accepts it; the random middle makes each
			// serial unique, and the tail carries period codes such as LD0030.
			return "K" + Guid.NewGuid ().ToString ("N") + tail;
		}

		[Fact]
		public void CheckLicense_AbsentFileIsMissing_RequestFileIsWrong()
		{
			Assert.Equal (LicenseResult.MISSING_FILE, License.CheckLicense (softwareID, Path.Combine (dir, "none.lic"), "1"));
			// A request file decrypts but no server issued it, so the check gives WRONG rather
			// than MISSING_FILE.
			Assert.Equal (LicenseResult.WRONG, License.CheckLicense (softwareID, requestFile (serial ("")), "1"));
		}

		[Fact]
		public void CheckLicense_FileThatIsNotEncryptedIsMissing()
		{
			String path = Path.Combine (dir, "plain.lic");
			File.WriteAllText (path, "not a licence file, just some plain text");
			// Text that fails to decrypt is reported like an absent file.
			Assert.Equal (LicenseResult.MISSING_FILE, License.CheckLicense (softwareID, path, "1"));
		}

		[Fact]
		public void PrecheckKey_LettersAndDigitsOnly()
		{
			Assert.True (License.precheckKey ("AbC123"));
			Assert.False (License.precheckKey ("ABC 123"));
			Assert.False (License.precheckKey ("ABC-123"));
		}

		[Fact]
		public void CreateRegistrationFile_HoldsKeySoftwareAndMachineChecksumEncrypted()
		{
			String key = serial ("");
			String path = requestFile (key);
			Assert.DoesNotContain (key, File.ReadAllText (path));
			License.LicenseFile f = new License.LicenseFile (path);
			Assert.True (f.Valid);
			Assert.Equal (key, f.LicenseKey);
			// In a request file the checksum field holds the software ID.
			Assert.Equal (softwareID, f.ServerChecksum);
			Assert.Matches ("^[0-9A-Za-z]+$", f.EncryptedMachineID);
		}

		[Fact]
		public void LicensePeriod_DaysFromActivation()
		{
			String key = serial ("LD0030");
			License l = License.buildLicenseForUnitTesting (softwareID, requestFile (key), "1");
			Assert.Equal (key, l.getLicenseKey ());
			// LD0030 gives an end 30 days after activation, so 30 days are left right after
			// building.
			Assert.Equal (l.getActivationDate ().AddDays (30), l.LicenseEndDate);
			Assert.Equal (30, l.getDaysLeft ());
		}

		[Fact]
		public void LicensePeriod_FixedEndDateAndFallbacks()
		{
			// A tail holding both a fixed date and a 30-day code ends on the fixed date,
			// 2030-12-31.
			License l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("LD220301231LD0030")), "1");
			Assert.Equal (new DateTime (2030, 12, 31), l.LicenseEndDate);

			// A fallback of 10 days applies to a serial with no period code.
			License.setFallbackLicenseDuration (10);
			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("")), "1");
			Assert.Equal (l.getActivationDate ().AddDays (10), l.LicenseEndDate);

			// The Lite default fallback leaves the licence without an end, shown as
			// DateTime.MaxValue.
			License.setDefaultFallbackLicenseDuration (SoftwareVersionType.Lite);
			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("")), "1");
			Assert.Equal (DateTime.MaxValue, l.LicenseEndDate);

			License.setDefaultFallbackLicenseDuration (SoftwareVersionType.Full);
			// LD0000 ends on the activation day itself, leaving 0 days.
			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("LD0000")), "1");
			Assert.Equal (l.getActivationDate (), l.LicenseEndDate);
			Assert.Equal (0, l.getDaysLeft ());
		}

		[Fact]
		public void UpdatePeriod_FixedDateAndDuration()
		{
			// A fixed update end in the future marks the licence perpetual but not expired; the
			// past date below makes it expired.
			License l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("UD20301231LD0030")), "1");
			Assert.Equal (new DateTime (2030, 12, 31), l.UpdatesEndDate);
			Assert.True (l.IsPerpetual);
			Assert.False (l.IsExpiredPerpetual);

			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("UD20200101LD0030")), "1");
			Assert.True (l.IsExpiredPerpetual);

			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("UD0010LD0030")), "1");
			Assert.Equal (l.getActivationDate ().AddDays (10), l.UpdatesEndDate);

			// Without an update code the licence is not perpetual.
			l = License.buildLicenseForUnitTesting (softwareID, requestFile (serial ("LD0030")), "1");
			Assert.False (l.IsPerpetual);
		}

		[Fact]
		public void InvalidateLicense_LaterCheckIsExpired()
		{
			String path = requestFile (serial ("LD0030"));
			License.buildLicenseForUnitTesting (softwareID, path, "1").InvalidateLicense ();
			// With expiration checks off, an invalidated licence reads as WRONG; with them on, as
			// EXPIRED.
			Assert.Equal (LicenseResult.WRONG, License.CheckLicense (softwareID, path, "1"));
			License.CHECK_LICENSE_EXPIRATION = true;
			Assert.Equal (LicenseResult.EXPIRED, License.CheckLicense (softwareID, path, "1"));
		}

		[Fact]
		public void Deactivate_WritesEncryptedReceiptAndDeletesLicence()
		{
			String key = serial ("");
			String path = requestFile (key), receipt = Path.Combine (dir, "receipt.dat");
			// Deactivation deletes the licence file and writes a receipt that LicenseFile can read
			// back.
			Assert.True (License.buildLicenseForUnitTesting (softwareID, path, "1").DeactivateLicenseAndSafeReceipt (receipt));
			Assert.False (File.Exists (path));
			License.LicenseFile r = new License.LicenseFile (receipt);
			Assert.Equal ("License Deactivation", r.LicenseKey);
			Assert.Equal ("Serial Key: " + key, r.ServerChecksum);
			Assert.DoesNotContain (key, File.ReadAllText (receipt));
		}

		[Fact]
		public void ShowTrialMessage_OkWithoutDialogWhenNoneIsDue()
		{
			License.CHECK_LICENSE_EXPIRATION = true;
			// ISTRIAL is false from the constructor, so no form is shown and OK comes back.
			Assert.Equal (DialogResult.OK, License.buildLicenseForUnitTesting (softwareID, null, "1").ShowTrialMessage ("App"));
		}

		[Fact]
		public void Instance_IsTheLastLicenceBuilt()
		{
			License l = License.buildLicenseForUnitTesting (softwareID, null, "1");
			Assert.Same (l, License.Instance);
			License.CheckLicense (softwareID, Path.Combine (dir, "none.lic"), "1");
			// CheckLicense replaces Instance even when the file is absent.
			Assert.NotSame (l, License.Instance);
		}

		[Fact]
		public void TimeStamps_RoundTripInAnyCulture()
		{
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try {
				// de-DE writes dates with other separators, so a culture-bound format would not
				// round-trip.
				Thread.CurrentThread.CurrentCulture = new CultureInfo ("de-DE");
				DateTime date = new DateTime (2026, 12, 24, 18, 30, 5);
				Assert.Equal (date, Util.parseDateTimeStampString (Util.getTimeStampString (date)));
				Assert.Equal (DateTime.MinValue, Util.parseDateTimeStampString (Util.getTimeStampString (DateTime.MinValue)));
			} finally {
				// The culture belongs to the thread, which may run other tests afterwards.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void CryptoFile_RoundTripAndOtherKeyThrows()
		{
			String path = Path.Combine (dir, "lines.dat");
			// Sizes AES accepts: a 32-byte key and a 16-byte IV.
			byte[] key = new byte[32], iv = new byte[16];
			CryptoWriter writer = new CryptoWriter (key, iv, path);
			writer.WriteLine ("first");
			writer.WriteLine ("second");
			// Close writes the final padded block; reading before it would fail.
			writer.Close ();
			CryptoReader reader = new CryptoReader (key, iv, path);
			Assert.Equal ("first", reader.ReadLine ());
			Assert.Equal ("second", reader.ReadLine ());
			Assert.Null (reader.ReadLine ());
			key [0] = 1;
			Assert.ThrowsAny<Exception> (() => new CryptoReader (key, iv, path));
		}

		//Starts the stand-in of the registration server on a free loopback port and points the library at it
		private static Process startServer()
		{
			// Port 0 lets the system pick a free port; the listener is stopped so the server can
			// bind that port.
			TcpListener free = new TcpListener (IPAddress.Loopback, 0);
			free.Start ();
			String url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/RegistrationService";
			free.Stop ();
			Environment.SetEnvironmentVariable ("REG_SERVICE_IPS", url);
			// Both variables point at the server, so whichever address the library uses reaches
			// it.
			Environment.SetEnvironmentVariable ("INTERNAL_REG_SERVICE_IP", url);
			// The server executable sits beside the test assembly and gets the URL as its only
			// argument.
			ProcessStartInfo start = new ProcessStartInfo ("mono", "\"" + Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "RegistrationServer.exe") + "\" " + url);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			Process server = Process.Start (start);
			// Waits for the server's first line, so its host is open before the library calls it.
			Assert.StartsWith ("listening", server.StandardOutput.ReadLine ());
			return server;
		}

		[Fact]
		public void Register_RefusedByServerAfterActivationAndEndDateAreSent()
		{
			Process server = startServer ();
			try {
				String key = serial ("LD0030");
				// The server refuses every serial, yet the library still reports the 30-day end
				// date; the server prints each call, so the next lines show their order.
				Assert.Equal (global::License.RegistrationResult.WRONGSERIAL, License.Register (key, softwareID, Path.Combine (dir, "r.lic"), "1"));
				Assert.StartsWith ("registerNew201811 " + key + " " + softwareID + " ", server.StandardOutput.ReadLine ());
				Assert.Equal ("setExpirationDate " + key + " " + softwareID + " " + DateTime.Now.AddDays (30).ToString ("yyyy-MM-dd"), server.StandardOutput.ReadLine ());

				License license;
				Assert.False (License.registerFromLicenseManager (key, softwareID, Path.Combine (dir, "m.lic"), null, out license));
				Assert.StartsWith ("registerNew201811 " + key, server.StandardOutput.ReadLine ());
				// A refused registration leaves no licence file behind.
				Assert.False (File.Exists (Path.Combine (dir, "m.lic")));
			} finally {
				// In finally because the server sleeps forever and would otherwise outlive the
				// test.
				server.Kill ();
			}
		}

		[Fact]
		public void Register_NoServerAnswersIsWrongSerial()
		{
			// Nothing listens on port 1, so the call cannot reach a server.
			Environment.SetEnvironmentVariable ("REG_SERVICE_IPS", "http://127.0.0.1:1/RegistrationService");
			Assert.Equal (global::License.RegistrationResult.WRONGSERIAL, License.Register (serial (""), softwareID, Path.Combine (dir, "r.lic"), "1"));
		}
	}
}
