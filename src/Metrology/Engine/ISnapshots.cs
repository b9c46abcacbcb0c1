/*
 * Starts, stops and restarts polling of all indicators, and zeroes one scale.
 */
namespace Core.Metrology.Engine;

public interface ISnapshots
{
	Task StartAsync(CancellationToken token = default);
	Task StopAsync();
	Task<bool> RestartAsync(CancellationToken token = default);
	void ZeroScale(int indicatorId, int scaleId);
}
