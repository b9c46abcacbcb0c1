/*
 * Tells whether the installation runs in trial mode.
 */
namespace Core.Licensing;

public interface ILicenseManager
{
	bool IsTrialMode();
}
