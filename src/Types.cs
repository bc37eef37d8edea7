/*
 * Result codes of licence checks and registration, and product editions.
 */
namespace LicenseNS
{
	public enum LicenseResult { WRONG, VALID, EXPIRED, MISSING_FILE };

	public enum SoftwareVersionType { Lite, Full };
}

namespace License
{
	public enum RegistrationResult { SUCCESS, WRONGSERIAL };
}
