/*
 * Polls one indicator device for weight on a fixed period and recovers from device failures by
 * reopening the device. Start subscribes to the device's failure event and starts a periodic timer
 * whose tick calls RequestWeightAsync. StopAsync unsubscribes, stops the timer, then closes the
 * device.
 */
using Core.Metrology.Devices;
using Data;

namespace Core.Metrology.Engine;

public class IndicatorPoller : IIndicatorPoller
{
	public IndicatorPoller(ILogger<IndicatorPoller> logger, IPeriodicFactory periodicFactory, IIndicatorDevice device, Indicator indicator)
	{
		m_logger = Guard.Against.Null(logger);
		m_periodicFactory = Guard.Against.Null(periodicFactory);
		Indicator = Guard.Against.Null(indicator);
		Device = Guard.Against.Null(device);
	}
	public void Start(TimeSpan period)
	{
		// A second Start is ignored once the timer exists, so the handler is never subscribed
		// twice. Because m_periodic is never cleared, a Start after StopAsync also does nothing.
		if (m_periodic is null)
		{
			Device.DeviceFailure += HandleDeviceFailure;
			m_periodic = m_periodicFactory.Create(period);
			m_periodic.Start(PollWeightAsync);
		}
	}
	public async Task StopAsync()
	{
		if (m_periodic is not null && m_periodic.IsStarted)
		{
			// Unsubscribing first keeps a failure raised during shutdown from reopening the device
			// after Close.
			Device.DeviceFailure -= HandleDeviceFailure;
			await m_periodic.StopAsync().ConfigureAwait(false);
			Device.Close();
		}
	}
	public Indicator Indicator { get; }
	public IIndicatorDevice Device { get; }
	private void HandleDeviceFailure(object? sender, IndicatorDeviceFailureEventArgs e)
	{
		m_logger.LogWarning("Indicator Device Failure: {IndicatorIndicatorType} - {IndicatorIpAddress}", e.Indicator.IndicatorType, e.Indicator.IpAddress);
		// Recovery is a close followed by an open. The timer keeps running, so the next tick
		// requests weight from the reopened device.
		Device.Close();
		Device.Open();
	}
	private Task PollWeightAsync()
	{
		return Device.RequestWeightAsync();
	}
	private readonly ILogger<IndicatorPoller> m_logger;
	private readonly IPeriodicFactory m_periodicFactory;
	private IPeriodic? m_periodic;
}
