/*
 * Builds an IndicatorPoller from the Autofac lifetime scope. The device and indicator are passed
 * as typed parameters, and the container supplies the logger and periodic factory.
 */
using Autofac;
using Core.Metrology.Devices;
using Data;

namespace Core.Metrology.Engine;

public class IndicatorPollerFactory : IIndicatorPollerFactory
{
	public IndicatorPollerFactory(ILifetimeScope scope)
	{
		m_scope = Guard.Against.Null(scope);
	}
	public IIndicatorPoller Create(IIndicatorDevice device, Indicator indicator)
	{
		Guard.Against.Null(indicator);
		Guard.Against.Null(device);
		return m_scope.Resolve<IndicatorPoller>(new TypedParameter(typeof(IIndicatorDevice), device), new TypedParameter(typeof(Indicator), indicator));
	}
	private readonly ILifetimeScope m_scope;
}
