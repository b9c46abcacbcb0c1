// STAND-IN for the devices that are not here: a scale indicator or a remote display, listening on
// 127.0.0.1 only. `indicator PORT` answers the indicator device's commands; `display PORT` prints
// what the program sends a remote display.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Core.Stubs.Devices;

if (args.Length != 2 || args[0] is not ("indicator" or "display") || !int.TryParse(args[1], out var port))
{
	Console.Error.WriteLine("usage: indicator PORT | display PORT");
	return 1;
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"{args[0]} stand-in on 127.0.0.1:{port}");
var indicator = new IndicatorStandIn();
if (args[0] == "indicator")
{
	_ = Task.Run(indicator.ReadConsole);
}

while (true)
{
	var client = await listener.AcceptTcpClientAsync();
	_ = Task.Run(() => args[0] == "indicator" ? indicator.ServeAsync(client) : ShowAsync(client));
}

// The display prints each line it receives, with its control characters shown.
static async Task ShowAsync(TcpClient client)
{
	using (client)
	{
		await foreach (var line in Lines.ReadAsync(client.GetStream(), '\n'))
		{
			Console.WriteLine(string.Concat(line.Select(c => c switch { '\u0002' => "<STX>", '\r' => "<CR>", '\n' => "<LF>", < ' ' => $"<{(int)c:X2}>", _ => c.ToString() })));
		}
	}
}

namespace Core.Stubs.Devices
{
	public static class Lines
	{
		/// <summary>
		/// Each piece of the stream up to and with the end character, until the other side closes.
		/// </summary>
		public static async IAsyncEnumerable<string> ReadAsync(NetworkStream stream, char end)
		{
			var buffer = new byte[256];
			var pending = string.Empty;
			int count;
			while ((count = await stream.ReadAsync(buffer)) > 0)
			{
				pending += Encoding.ASCII.GetString(buffer, 0, count);
				int index;
				while ((index = pending.IndexOf(end)) >= 0)
				{
					yield return pending[..(index + 1)];
					pending = pending[(index + 1)..];
				}
			}
		}
	}
}
