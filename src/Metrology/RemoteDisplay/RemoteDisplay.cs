/*
 * Each call turns its text into ASCII bytes and writes them to the client's stream: snapshots go
 * through the formatter, and lights are fixed commands ending in CR LF. The lock on the client
 * keeps writes from different threads from mixing their bytes on the stream.
 */
using System.Net.Sockets;
using System.Text;
using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

/// <summary>
/// Writes stream lines and light commands to one remote display over its TCP connection.
/// </summary>
public class RemoteDisplay : IRemoteDisplay
{
	public RemoteDisplay(TcpClient client, IStreamFormatter formatter)
	{
		m_client = Guard.Against.Null(client);
		m_formatter = Guard.Against.Null(formatter);
	}
	public void SendSnapshot(Snapshot snapshot)
	{
		Write(m_formatter.Format(snapshot));
	}
	public void SetRedLight()
	{
		Write(RED_LIGHT);
	}
	public void SetGreenLight()
	{
		Write(GREEN_LIGHT);
	}
	public void ClearLights()
	{
		Write(LIGHTS_OFF);
	}
	private void Write(string text)
	{
		// Under Encoding.ASCII, a character outside ASCII is sent as '?'.
		var bytes = Encoding.ASCII.GetBytes(text);
		lock (m_client)
		{
			m_client.GetStream().Write(bytes);
		}
	}
	private const string GREEN_LIGHT = "LIGHT GREEN\r\n";
	private const string LIGHTS_OFF = "LIGHT OFF\r\n";
	private const string RED_LIGHT = "LIGHT RED\r\n";
	private readonly TcpClient m_client;
	private readonly IStreamFormatter m_formatter;
}
