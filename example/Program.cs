// Example caller of the licence library: one command for each job a program uses.
using System;
using LicenseNS;

namespace Example
{
	using License = LicenseNS.License;

	public static class Program
	{
		public static int Main(String[] args)
		{
			// With no arguments no case matches and the usage line follows; exit codes are 0 after
			// a command, 1 for a refused serial and 2 for usage.
			switch (args.Length > 0 ? args [0] : "") {
			case "check":
				Console.WriteLine (License.CheckLicense (args [1], args [2], args [3]));
				// Instance is read after the check because each check replaces it with the licence
				// just read.
				License l = License.Instance;
				String key = l.getLicenseKey ();
				if (key != null) {
					Console.WriteLine ("Key: " + key);
					Console.WriteLine ("Activation date: " + l.getActivationDate ());
					Console.WriteLine ("End date: " + l.LicenseEndDate);
					Console.WriteLine ("Days left: " + l.getDaysLeft ());
					Console.WriteLine ("Updates end date: " + l.UpdatesEndDate);
				}
				return 0;
			case "request":
				// Spaces or dashes fail this check, so no request file is written for such a
				// serial.
				if (!License.precheckKey (args [1])) {
					Console.WriteLine ("Serial refused: letters and digits only");
					return 1;
				}
				License.createRegistrationFile (args [1], args [2], args [3]);
				Console.WriteLine ("Registration request written to " + args [3]);
				return 0;
			case "register":
				License license;
				Console.WriteLine ("Registered: " + License.registerFromLicenseManager (args [1], args [2], args [3], null, out license));
				return 0;
			case "deactivate":
				// The check only loads the licence file into Instance for the deactivation; its
				// result is ignored.
				License.CheckLicense (args [1], args [2], "");
				Console.WriteLine ("Deactivated: " + License.Instance.DeactivateLicenseAndSafeReceipt (args [3]));
				return 0;
			case "trial":
				// args[1] serves both as software ID and as the name in the message.
				License.CHECK_LICENSE_EXPIRATION = true;
				TrialForm.ISTRIAL = true;
				Console.WriteLine (License.buildLicenseForUnitTesting (args [1], null, "").ShowTrialMessage (args [1]));
				return 0;
			}
			Console.WriteLine ("usage: check <softwareID> <licenseFile> <version> | request <serial> <softwareID> <destFile> | register <serial> <softwareID> <licenseFile> | deactivate <softwareID> <licenseFile> <destFile> | trial <softwareName>");
			return 2;
		}
	}
}
