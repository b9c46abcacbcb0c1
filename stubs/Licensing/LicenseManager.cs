// STAND-IN for the licence service, which can't be had here. It always refuses: every installation
// runs in trial mode, and nothing in the program can make it answer licensed.
namespace Core.Licensing;

public class LicenseManager : ILicenseManager
{
	public bool IsTrialMode()
	{
		return true;
	}
}
