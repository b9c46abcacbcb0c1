/*
 * Builds an IPeriodic that runs its action once per given period.
 */
namespace Core.Metrology.Engine;

public interface IPeriodicFactory
{
	IPeriodic Create(TimeSpan period);
}
