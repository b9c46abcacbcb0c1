/*
 * Wraps another ISnapshots and, when the license manager reports trial mode at construction,
 * limits its run to 60 minutes. StartAsync arms a periodic timer before starting the wrapped
 * instance. When the timer fires, it marks the trial expired and stops both the wrapped instance
 * and itself. After that, StartAsync does nothing and RestartAsync returns false.
 */
using Core.Licensing;

namespace Core.Metrology.Engine;

public class LicensableSnapshotsDecorator : ISnapshots
{
	public LicensableSnapshotsDecorator(ILogger<LicensableSnapshotsDecorator> logger, ILicenseManager licenseManager, IPeriodicFactory periodicFactory, ISnapshots decorated)
	{
		m_logger = Guard.Against.Null(logger);
		m_decorated = Guard.Against.Null(decorated);
		m_periodicFactory = Guard.Against.Null(periodicFactory);

		Guard.Against.Null(licenseManager);
		// The license state is read only once, here, so a change while running is not seen by this
		// instance.
		m_isLicensed = !licenseManager.IsTrialMode();
	}
	public async Task<bool> RestartAsync(CancellationToken token = default)
	{
		if (m_trialExpired)
		{
			return false;
		}

		return await m_decorated.RestartAsync(token).ConfigureAwait(false);
	}
	public async Task StartAsync(CancellationToken token = default)
	{
		if (m_trialExpired)
		{
			return;
		}

		if (!m_isLicensed)
		{
			m_periodic = m_periodicFactory.Create(TimeSpan.FromMinutes(TRIAL_MODE_RUNTIME_MINUTES));
			m_periodic.Start(async () =>
			{
				m_logger.LogInformation("Trial Mode Runtime Expired");
				m_trialExpired = true;
				await m_decorated.StopAsync().ConfigureAwait(false);
				// The timer stops itself, so the expiry steps run only on the first tick.
				await m_periodic.StopAsync().ConfigureAwait(false);
			});
		}
		await m_decorated.StartAsync(token).ConfigureAwait(false);
	}
	public Task StopAsync()
	{
		return m_decorated.StopAsync();
	}
	public void ZeroScale(int indicatorId, int scaleId)
	{
		m_decorated.ZeroScale(indicatorId, scaleId);
	}
	private const int TRIAL_MODE_RUNTIME_MINUTES = 60;
	private readonly ISnapshots m_decorated;
	private readonly bool m_isLicensed;
	private readonly ILogger<LicensableSnapshotsDecorator> m_logger;
	private readonly IPeriodicFactory m_periodicFactory;
	private IPeriodic? m_periodic;
	private bool m_trialExpired;
}
