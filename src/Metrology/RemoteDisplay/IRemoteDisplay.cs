using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

/// <summary>
/// Each call writes one ASCII line to the display.
/// </summary>
public interface IRemoteDisplay
{
	void SendSnapshot(Snapshot snapshot);
	void SetRedLight();
	void SetGreenLight();
	void ClearLights();
}
