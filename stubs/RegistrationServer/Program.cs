// Stand-in for the registration server: serves IBGSRegistrationService over basic HTTP on the address
// given as argument (e.g. http://127.0.0.1:8733/RegistrationService), prints each call and refuses every serial.
using System;
using System.ServiceModel;
using License.TELVOTRORegistrationService;

namespace RegistrationServer
{
	public class RefusingRegistrationService : IBGSRegistrationService
	{
		//The checksum is not a hex string, so it never fits a licence
		public String registerNew201811(String licenseKey, String softwareID, String encryptedSoftwareHardwareID, String versionNr)
		{
			Console.WriteLine ("registerNew201811 " + licenseKey + " " + softwareID + " " + encryptedSoftwareHardwareID + " " + versionNr);
			return "REFUSED";
		}

		public void setExpirationDate(String licenseKey, String softwareID, String date)
		{
			Console.WriteLine ("setExpirationDate " + licenseKey + " " + softwareID + " " + date);
		}
	}

	public static class Program
	{
		public static void Main(String[] args)
		{
			ServiceHost host = new ServiceHost (typeof (RefusingRegistrationService));
			host.AddServiceEndpoint (typeof (IBGSRegistrationService), new BasicHttpBinding (), args [0]);
			host.Open ();
			Console.WriteLine ("listening on " + args [0]);
			System.Threading.Thread.Sleep (System.Threading.Timeout.Infinite);
		}
	}
}
