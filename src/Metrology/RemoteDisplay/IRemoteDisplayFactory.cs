namespace Core.Metrology.RemoteDisplay;

public interface IRemoteDisplayFactory
{
	/// <summary>
	/// Connects to the scale's remote display; null when the scale has none.
	/// </summary>
	Task<IRemoteDisplay?> CreateAsync(int indicatorId, int scaleId);
}
