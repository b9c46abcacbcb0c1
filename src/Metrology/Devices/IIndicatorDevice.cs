/*
 * One indicator's connection: open, close, request readings, zero a scale, report failures.
 */
namespace Core.Metrology.Devices;

public interface IIndicatorDevice
{
	event EventHandler<IndicatorDeviceFailureEventArgs>? DeviceFailure;
	void Open();
	void Close();
	Task RequestWeightAsync();
	void ZeroScale(int scaleId);
}
