/*
 * Formats a snapshot as one line of text for a remote display. The line holds a leading control
 * byte, an 8-character sign and weight field, the units, a G or N mode letter and a status letter,
 * and ends with CR LF.
 */
using System.Globalization;
using System.Text;
using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

public sealed class RiceLakeStreamFormatter : IStreamFormatter
{
	public string Format(Snapshot snapshot)
	{
		Guard.Against.Null(snapshot);
		var builder = new StringBuilder();

		builder.Append(Encoding.ASCII.GetString(new byte[] { 0x02 }));
		AddPolarityAndWeightFields(snapshot, builder);
		AddUnitField(snapshot, builder);
		AddModeField(snapshot, builder);
		AddStatusField(snapshot, builder);
		builder.Append('\r');
		builder.Append('\n');

		return builder.ToString();
	}
	private static void AddModeField(Snapshot snapshot, StringBuilder builder)
	{
		builder.Append(snapshot.Mode == Mode.Gross ? 'G' : 'N');
	}
	private static void AddPolarityAndWeightFields(Snapshot snapshot, StringBuilder builder)
	{
		if (snapshot.Status == SnapshotStatus.Overload)
		{
			// On overload, eight carets replace both the sign and the digits.
			builder.Append("^^^^^^^^");
			return;
		}

		builder.Append(snapshot.Weight.Value < 0M ? '-' : ' ');

		var digits = Math.Abs(snapshot.Weight.Value).ToString(CultureInfo.InvariantCulture);

		// Seven characters fit after the sign, so 1234.5 is padded to " 1234.5". Any longer text,
		// counting its decimal point, is shown as OVERFL.
		if (digits.Length < 8)
		{
			builder.Append(digits.PadLeft(7, ' '));
		}
		else
		{
			builder.Append(" OVERFL");
		}
	}
	private static void AddStatusField(Snapshot snapshot, StringBuilder builder)
	{
		switch (snapshot.Status)
		{
			case SnapshotStatus.Invalid:
				builder.Append('I');
				break;
			case SnapshotStatus.Overload:
				builder.Append('O');
				break;
			case SnapshotStatus.Motion:
				builder.Append('M');
				break;
			case SnapshotStatus.CenterOfZero:
				builder.Append('Z');
				break;
			case SnapshotStatus.Valid:
			default:
				// A valid status, or any status not listed above, leaves the status position
				// blank.
				builder.Append(' ');
				break;
		}
	}
	private static void AddUnitField(Snapshot snapshot, StringBuilder builder)
	{
		builder.Append(snapshot.Weight.StreamUnits());
	}
}
