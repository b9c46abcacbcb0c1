/*
 * StartAsync resolves a device for each indicator from the Autofac scope, opens it, starts a
 * poller at the poll period and keeps the poller. StopAsync awaits each poller's stop in turn and
 * then clears the list, and RestartAsync runs one after the other. ZeroScale reaches a device only
 * through a kept poller, so it works only between a start and a stop.
 */
using Autofac;
using Core.Metrology.Devices;
using Data;

namespace Core.Metrology.Engine;

/// <summary>
/// Polls every configured indicator through a device and a poller of its own.
/// </summary>
public class Snapshots : ISnapshots
{
	public Snapshots(ILifetimeScope scope, IIndicatorPollerFactory pollerFactory, IReadOnlyList<Indicator> indicators, TimeSpan pollPeriod)
	{
		m_scope = Guard.Against.Null(scope);
		m_pollerFactory = Guard.Against.Null(pollerFactory);
		m_indicators = Guard.Against.Null(indicators);
		// A zero or negative poll period is refused here, before any poller is built.
		m_pollPeriod = Guard.Against.NegativeOrZero(pollPeriod);
	}
	public Task StartAsync(CancellationToken token = default)
	{
		foreach (var indicator in m_indicators)
		{
			// The TypedParameter hands this indicator to the device's constructor, so each device
			// is built for its own indicator.
			var device = m_scope.Resolve<IIndicatorDevice>(new TypedParameter(typeof(Indicator), indicator));
			device.Open();
			var poller = m_pollerFactory.Create(device, indicator);
			poller.Start(m_pollPeriod);
			m_pollers.Add(poller);
		}

		return Task.CompletedTask;
	}
	public async Task StopAsync()
	{
		foreach (var poller in m_pollers)
		{
			await poller.StopAsync().ConfigureAwait(false);
		}

		m_pollers.Clear();
	}
	public async Task<bool> RestartAsync(CancellationToken token = default)
	{
		await StopAsync().ConfigureAwait(false);
		await StartAsync(token).ConfigureAwait(false);
		return true;
	}
	public void ZeroScale(int indicatorId, int scaleId)
	{
		// First throws InvalidOperationException when no kept poller has this indicator id, for
		// example after StopAsync.
		m_pollers.First(poller => poller.Indicator.Id == indicatorId).Device.ZeroScale(scaleId);
	}
	private readonly IReadOnlyList<Indicator> m_indicators;
	private readonly List<IIndicatorPoller> m_pollers = new();
	private readonly IIndicatorPollerFactory m_pollerFactory;
	private readonly TimeSpan m_pollPeriod;
	private readonly ILifetimeScope m_scope;
}
