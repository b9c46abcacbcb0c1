using System.Collections.Concurrent;
using System.Net.Sockets;
using Core.Hubs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.Tests;

/// <summary>
/// Runs the program as Program.cs joins it, against an indicator and a display played by the test,
/// with a SignalR client on /weightHub that keeps every message it receives.
/// </summary>
public sealed class ProgramRun : IAsyncDisposable
{
	public ProgramRun(int indicatorPort, int displayPort)
	{
		m_factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
		{
			builder.UseSetting("PollPeriod", "00:00:00.2");
			builder.UseSetting("SendPeriod", "00:00:00.2");
			builder.UseSetting("MaxSnapshotAgeSeconds", "1");
			builder.UseSetting("Indicators:0:Port", indicatorPort.ToString());
			builder.UseSetting("Indicators:0:Scales:0:RemoteDisplayPort", displayPort.ToString());
		});
		var server = m_factory.Server;
		m_hub = new HubConnectionBuilder().WithUrl(new Uri(server.BaseAddress, "weightHub"), options =>
		{
			options.HttpMessageHandlerFactory = _ => server.CreateHandler();
			options.Transports = HttpTransportType.LongPolling;
		}).Build();
		m_hub.On<ScaleStatusMessage>("ScaleStatusMessage", StatusMessages.Enqueue);
		m_hub.On<SnapshotMessage>("SnapshotMessage", SnapshotMessages.Enqueue);
		m_hub.StartAsync().GetAwaiter().GetResult();
	}
	public ConcurrentQueue<ScaleStatusMessage> StatusMessages { get; } = new();
	public ConcurrentQueue<SnapshotMessage> SnapshotMessages { get; } = new();
	public T Resolve<T>() where T : notnull
	{
		return m_factory.Services.GetRequiredService<T>();
	}
	public async ValueTask DisposeAsync()
	{
		await m_hub.DisposeAsync();
		await m_factory.DisposeAsync();
	}
	/// <summary>
	/// Plays an indicator: each "W" command gets the reading, each "Z" command OK, and every
	/// command is kept.
	/// </summary>
	public static Action<NetworkStream> Indicator(ConcurrentQueue<string> commands, string reading = READING)
	{
		return stream =>
		{
			string command;
			while ((command = TcpPeer.Read(stream)).Length > 0)
			{
				commands.Enqueue(command);
				TcpPeer.Write(stream, command.StartsWith('Z') ? "OK\r\n" : reading);
			}
		};
	}
	/// <summary>
	/// Plays a display: keeps what it receives, and counts its connections.
	/// </summary>
	public static Action<NetworkStream> Display(ConcurrentQueue<string> received)
	{
		return stream =>
		{
			received.Enqueue(CONNECTED);
			string text;
			while ((text = TcpPeer.Read(stream)).Length > 0)
			{
				received.Enqueue(text);
			}
		};
	}
	public static void WaitFor(Func<bool> condition)
	{
		var deadline = DateTime.UtcNow.AddSeconds(15);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < deadline, "timed out");
			Thread.Sleep(20);
		}
	}
	public const string CONNECTED = "<connected>";
	public const string READING = "\u0002   125.5LG \r\n";
	private readonly WebApplicationFactory<Program> m_factory;
	private readonly HubConnection m_hub;
}
