// STAND-IN for a scale indicator, which is not here. "W<n>\r" gets scale n's reading as one stream
// line, "Z<n>\r" zeroes scale n and gets "OK\r\n", anything else "??\r\n". A line typed on standard
// input, SCALE WEIGHT [UNIT [MODE [STATUS]]], sets a scale's reading.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Core.Stubs.Devices;

public class IndicatorStandIn
{
	public void ReadConsole()
	{
		string? line;
		while ((line = Console.ReadLine()) is not null)
		{
			var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
			if (fields.Length < 2 || !int.TryParse(fields[0], out var scale) || !decimal.TryParse(fields[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var weight))
			{
				Console.WriteLine("usage: SCALE WEIGHT [UNIT [MODE [STATUS]]], for example 2 -3.5 K N M");
				continue;
			}

			char Field(int index, char unset) => fields.Length > index ? char.ToUpperInvariant(fields[index][0]) : unset;
			m_readings[scale] = new Reading(weight, Field(2, 'L'), Field(3, 'G'), Field(4, ' '));
			Console.WriteLine($"scale {scale} reads {weight}");
		}
	}
	public async Task ServeAsync(TcpClient client)
	{
		using (client)
		{
			var stream = client.GetStream();
			await foreach (var command in Lines.ReadAsync(stream, '\r'))
			{
				Console.WriteLine($"received {command.TrimEnd('\r')}");
				await stream.WriteAsync(Encoding.ASCII.GetBytes(Answer(command.TrimEnd('\r'))));
			}
		}
	}
	private string Answer(string command)
	{
		if (command.Length < 2 || !int.TryParse(command[1..], out var scale))
		{
			return "??\r\n";
		}

		var reading = m_readings.GetValueOrDefault(scale, UNSET);
		switch (command[0])
		{
			case 'W':
				var digits = Math.Abs(reading.Weight).ToString(CultureInfo.InvariantCulture);
				return $"\u0002{(reading.Weight < 0 ? '-' : ' ')}{(digits.Length > 7 ? " OVERFL" : digits.PadLeft(7))}{reading.Units}{reading.Mode}{reading.Status}\r\n";
			case 'Z':
				m_readings[scale] = reading with { Weight = 0 };
				return "OK\r\n";
			default:
				return "??\r\n";
		}
	}
	private record Reading(decimal Weight, char Units, char Mode, char Status);
	private static readonly Reading UNSET = new(0, 'L', 'G', ' ');
	private readonly ConcurrentDictionary<int, Reading> m_readings = new();
}
