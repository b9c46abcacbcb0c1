namespace Core.Metrology.RemoteDisplay;

/// <summary>
/// Each state maps to a LIGHT command line on the display.
/// </summary>
public enum LightState
{
	Off,
	Red,
	Green
}
