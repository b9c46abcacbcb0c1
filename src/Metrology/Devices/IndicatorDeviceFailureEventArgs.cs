/*
 * Names the indicator whose device failed; the constructor refuses a null indicator.
 */
using Data;

namespace Core.Metrology.Devices;

public class IndicatorDeviceFailureEventArgs : EventArgs
{
	public IndicatorDeviceFailureEventArgs(Indicator indicator)
	{
		Indicator = Guard.Against.Null(indicator);
	}
	public Indicator Indicator { get; }
}
