/*
 * Looks the scale up by indicator id and then scale id in the configured list. An unknown
 * indicator or scale, or a missing display address or port, gives null. Otherwise it connects a
 * new TCP client and wraps it in a RemoteDisplay with the shared formatter.
 */
using System.Net;
using System.Net.Sockets;
using Data;

namespace Core.Metrology.RemoteDisplay;

public class RemoteDisplayFactory : IRemoteDisplayFactory
{
	public RemoteDisplayFactory(IReadOnlyList<Indicator> indicators, IStreamFormatter formatter)
	{
		m_indicators = Guard.Against.Null(indicators);
		m_formatter = Guard.Against.Null(formatter);
	}
	public async Task<IRemoteDisplay?> CreateAsync(int indicatorId, int scaleId)
	{
		var scale = m_indicators.FirstOrDefault(indicator => indicator.Id == indicatorId)?.Scales.FirstOrDefault(item => item.Id == scaleId);
		if (scale?.RemoteDisplayIpAddress is null || scale.RemoteDisplayPort is null)
		{
			return null;
		}

		var client = new TcpClient();
		// IPAddress.Parse throws on an address it cannot read, and a failed connect throws instead
		// of returning null.
		await client.ConnectAsync(IPAddress.Parse(scale.RemoteDisplayIpAddress), scale.RemoteDisplayPort.Value).ConfigureAwait(false);
		return new RemoteDisplay(client, m_formatter);
	}
	private readonly IStreamFormatter m_formatter;
	private readonly IReadOnlyList<Indicator> m_indicators;
}
