/*
 * Declares the WCF contract of the registration service and a client proxy whose methods pass each
 * call unchanged to the channel of the endpoint it was built with.
 */
using System;
using System.ServiceModel;

namespace License.TELVOTRORegistrationService
{
	//Service reference of the registration service; its endpoint is configured in the calling program's App.config
	[ServiceContract (ConfigurationName = "TELVOTRORegistrationService.IBGSRegistrationService")]
	public interface IBGSRegistrationService
	{
		//Answers "checksum|activationDate"
		[OperationContract]
		String registerNew201811(String licenseKey, String softwareID, String encryptedSoftwareHardwareID, String versionNr);

		/// <summary>
		/// Not one-way, so the caller waits for the server's reply; per the tests the library sends
		/// the end date as yyyy-MM-dd, e.g. today plus 30 days for a serial ending LD0030.
		/// </summary>
		[OperationContract]
		void setExpirationDate(String licenseKey, String softwareID, String date);
	}

	public class TELVOTRORegistrationServiceClient : ClientBase<IBGSRegistrationService>, IBGSRegistrationService
	{
		/// <summary>
		/// The first argument names an endpoint in the configuration file; remoteAddress replaces
		/// the address given there.
		/// </summary>
		public TELVOTRORegistrationServiceClient (String endpointConfigurationName, String remoteAddress) : base (endpointConfigurationName, remoteAddress)
		{
		}

		public String registerNew201811(String licenseKey, String softwareID, String encryptedSoftwareHardwareID, String versionNr)
		{
			return Channel.registerNew201811 (licenseKey, softwareID, encryptedSoftwareHardwareID, versionNr);
		}

		public void setExpirationDate(String licenseKey, String softwareID, String date)
		{
			Channel.setExpirationDate (licenseKey, softwareID, date);
		}
	}
}
