/*
 * Builds the poller for one indicator and its device.
 */
using Core.Metrology.Devices;
using Data;

namespace Core.Metrology.Engine;

public interface IIndicatorPollerFactory
{
	IIndicatorPoller Create(IIndicatorDevice device, Indicator indicator);
}
