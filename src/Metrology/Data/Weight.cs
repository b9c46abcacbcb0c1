using System.Globalization;

namespace Core.Metrology.Data;

public record Weight(decimal Value, WeightUnits Units)
{
	public string FormattedWeight => Value.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// The unit letter of the fixed-width stream.
	/// </summary>
	public char StreamUnits()
	{
		return Units switch
		{
			WeightUnits.Kilograms => 'K',
			WeightUnits.Tons => 'T',
			WeightUnits.Grams => 'G',
			WeightUnits.Ounces => 'O',
			_ => 'L'
		};
	}
}
