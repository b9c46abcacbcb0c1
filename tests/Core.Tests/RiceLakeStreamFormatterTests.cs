/*
 * Checks that each snapshot becomes one line made of STX, then eight right-aligned columns whose
 * first holds the minus sign, then a unit letter, a mode letter and a status letter that is a
 * space when the snapshot is valid, then CR LF. An overload fills the eight columns with carets,
 * and an eight-digit weight prints as OVERFL.
 */
using System.Globalization;
using Core.Metrology.Data;
using Core.Metrology.RemoteDisplay;
using Xunit;

namespace Core.Tests;

public class RiceLakeStreamFormatterTests
{
	[Theory]
	[InlineData("125.5", WeightUnits.Pounds, Mode.Gross, SnapshotStatus.Valid, "\u0002   125.5LG \r\n")]
	[InlineData("-3.5", WeightUnits.Kilograms, Mode.Net, SnapshotStatus.Motion, "\u0002-    3.5KNM\r\n")]
	[InlineData("0", WeightUnits.Tons, Mode.Gross, SnapshotStatus.Overload, "\u0002^^^^^^^^TGO\r\n")]
	[InlineData("12345678", WeightUnits.Grams, Mode.Gross, SnapshotStatus.Invalid, "\u0002  OVERFLGGI\r\n")]
	[InlineData("0", WeightUnits.Ounces, Mode.Net, SnapshotStatus.CenterOfZero, "\u0002       0ONZ\r\n")]
	public void FormatsOneFixedWidthLine(string value, WeightUnits units, Mode mode, SnapshotStatus status, string expected)
	{
		var snapshot = new Snapshot(1, 1, "Scale 1", new Weight(decimal.Parse(value, CultureInfo.InvariantCulture), units), mode, status, DateTime.Now);

		Assert.Equal(expected, new RiceLakeStreamFormatter().Format(snapshot));
	}
}
