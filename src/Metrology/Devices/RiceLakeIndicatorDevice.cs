using System.Globalization;
using System.Net.Sockets;
using Core.Connections.Communications;
using Core.Metrology.Data;
using Core.Metrology.Engine.Messages;
using Data;
using MediatR;

namespace Core.Metrology.Devices;

/// <summary>
/// Asks each scale of one indicator for its reading as a fixed-width stream line and publishes
/// it as a snapshot. Polling and zeroing share one socket, so one command goes at a time.
/// </summary>
public class RiceLakeIndicatorDevice : IIndicatorDevice
{
	public RiceLakeIndicatorDevice(ILogger<RiceLakeIndicatorDevice> logger, IMediator mediator, IDateTime dateTime, Indicator indicator)
	{
		m_logger = Guard.Against.Null(logger);
		m_mediator = Guard.Against.Null(mediator);
		m_dateTime = Guard.Against.Null(dateTime);
		m_indicator = Guard.Against.Null(indicator);
		m_link = new IndicatorCommunicationsTcp(indicator.IpAddress, indicator.Port);
	}
	public event EventHandler<IndicatorDeviceFailureEventArgs>? DeviceFailure;
	public void Open()
	{
		m_commandLock.Wait();
		try
		{
			m_link.Open();
		}
		catch (SocketException e)
		{
			// The next poll finds the link closed and reports a failure, which reopens it.
			m_logger.LogWarning("Indicator {IpAddress}:{Port} did not answer: {Message}", m_indicator.IpAddress, m_indicator.Port, e.Message);
		}
		finally
		{
			m_commandLock.Release();
		}
	}
	public void Close()
	{
		m_commandLock.Wait();
		try
		{
			m_link.Close();
		}
		finally
		{
			m_commandLock.Release();
		}
	}
	public async Task RequestWeightAsync()
	{
		foreach (var scale in m_indicator.Scales)
		{
			string reply;
			await m_commandLock.WaitAsync().ConfigureAwait(false);
			try
			{
				reply = m_link.IsOpen ? await m_link.GetTerminatedDataAsync($"W{scale.Id}\r").ConfigureAwait(false) : string.Empty;
			}
			finally
			{
				m_commandLock.Release();
			}

			var snapshot = Parse(reply, scale);
			if (snapshot is null)
			{
				DeviceFailure?.Invoke(this, new IndicatorDeviceFailureEventArgs(m_indicator));
				return;
			}

			await m_mediator.Publish(new SnapshotNotification(snapshot)).ConfigureAwait(false);
		}
	}
	public void ZeroScale(int scaleId)
	{
		m_commandLock.Wait();
		try
		{
			if (!m_link.SendImmediateCommand($"Z{scaleId}\r"))
			{
				m_logger.LogWarning("Indicator {IpAddress} refused to zero scale {ScaleId}", m_indicator.IpAddress, scaleId);
			}
		}
		finally
		{
			m_commandLock.Release();
		}
	}
	/// <summary>
	/// Reads STX, polarity and 7-character weight, unit letter, G or N, and status letter; null when
	/// the line does not hold them.
	/// </summary>
	private Snapshot? Parse(string reply, Scale scale)
	{
		var line = reply.TrimEnd('\r', '\n');
		if (line.Length != LINE_LENGTH || line[0] != STX)
		{
			return null;
		}

		WeightUnits? units = line[9] switch { 'L' => WeightUnits.Pounds, 'K' => WeightUnits.Kilograms, 'T' => WeightUnits.Tons, 'G' => WeightUnits.Grams, 'O' => WeightUnits.Ounces, _ => null };
		Mode? mode = line[10] switch { 'G' => Mode.Gross, 'N' => Mode.Net, _ => null };
		SnapshotStatus? status = line[11] switch { ' ' => SnapshotStatus.Valid, 'I' => SnapshotStatus.Invalid, 'O' => SnapshotStatus.Overload, 'M' => SnapshotStatus.Motion, 'Z' => SnapshotStatus.CenterOfZero, _ => null };
		var weightField = line.Substring(1, 8);
		var value = 0M;
		// An overload or an overflow shows no weight, and both read as an overload.
		var overload = status == SnapshotStatus.Overload || weightField.EndsWith("OVERFL", StringComparison.Ordinal);
		if (units is null || mode is null || status is null || (!overload && !decimal.TryParse(weightField.Replace(" ", string.Empty), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)))
		{
			return null;
		}

		return new Snapshot(m_indicator.Id, scale.Id, scale.Name, new Weight(value, units.Value), mode.Value, overload ? SnapshotStatus.Overload : status.Value, m_dateTime.Now);
	}
	private const int LINE_LENGTH = 12;
	private const char STX = '\u0002';
	private readonly SemaphoreSlim m_commandLock = new(1, 1);
	private readonly IDateTime m_dateTime;
	private readonly Indicator m_indicator;
	private readonly IndicatorCommunicationsTcp m_link;
	private readonly ILogger<RiceLakeIndicatorDevice> m_logger;
	private readonly IMediator m_mediator;
}
