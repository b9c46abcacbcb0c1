/*
 * Drives one indicator's device at a period until stopped.
 */
using Core.Metrology.Devices;
using Data;

namespace Core.Metrology.Engine;

public interface IIndicatorPoller
{
	Indicator Indicator { get; }
	IIndicatorDevice Device { get; }
	void Start(TimeSpan period);
	Task StopAsync();
}
