using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

public interface IRemoteQueue : IDisposable
{
	void Add(Snapshot snapshot);
	void Clear();
	Task RestartAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// The light applies to the display of that indicator and scale.
	/// </summary>
	void SetLights(int indicatorId, int scaleId, LightState lightState);
}
