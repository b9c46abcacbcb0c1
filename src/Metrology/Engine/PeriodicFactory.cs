/*
 * Resolves a new IPeriodic from the Autofac scope, passing the requested interval as the
 * constructor parameter named period.
 */
using Autofac;

namespace Core.Metrology.Engine;

public class PeriodicFactory : IPeriodicFactory
{
	public PeriodicFactory(ILifetimeScope scope)
	{
		m_scope = Guard.Against.Null(scope);
	}
	public IPeriodic Create(TimeSpan period)
	{
		return m_scope.Resolve<IPeriodic>(new NamedParameter("period", period));
	}
	private readonly ILifetimeScope m_scope;
}
