using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Core.Tests;

/// <summary>
/// Plays a device on 127.0.0.1: accepts each connection and hands its stream to the test's
/// handler on a thread of its own, so a busy thread pool cannot hold the device back. Dispose
/// stops the device: it closes the listener and every connection.
/// </summary>
public sealed class TcpPeer : IDisposable
{
	public TcpPeer(Action<NetworkStream> serve, int port = 0)
	{
		m_listener = new TcpListener(IPAddress.Loopback, port);
		m_listener.Start();
		Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
		new Thread(() => Accept(serve)) { IsBackground = true }.Start();
	}
	public int Port { get; }
	public void Dispose()
	{
		m_listener.Stop();
		foreach (var client in m_clients)
		{
			client.Dispose();
		}
	}
	/// <summary>
	/// Reads what has arrived as ASCII; empty when the other side has closed.
	/// </summary>
	public static string Read(NetworkStream stream)
	{
		var buffer = new byte[1024];
		var count = stream.Read(buffer);
		return Encoding.ASCII.GetString(buffer, 0, count);
	}
	public static void Write(NetworkStream stream, string text)
	{
		stream.Write(Encoding.ASCII.GetBytes(text));
	}
	private void Accept(Action<NetworkStream> serve)
	{
		try
		{
			while (true)
			{
				var client = m_listener.AcceptTcpClient();
				m_clients.Add(client);
				new Thread(() =>
				{
					using (client)
					{
						try
						{
							serve(client.GetStream());
						}
						catch (Exception)
						{
							// The link under test closed its end.
						}
					}
				}) { IsBackground = true }.Start();
			}
		}
		catch (Exception)
		{
			// The listener was stopped.
		}
	}
	private readonly ConcurrentBag<TcpClient> m_clients = new();
	private readonly TcpListener m_listener;
}
