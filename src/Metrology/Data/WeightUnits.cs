/*
 * The units a weight can have, each with the abbreviation EnumAbbreviationAttribute.FromMember
 * returns.
 */
namespace Core.Metrology.Data;

public enum WeightUnits
{
	[EnumAbbreviation("lb")]
	Pounds,
	[EnumAbbreviation("kg")]
	Kilograms,
	[EnumAbbreviation("tn")]
	Tons,
	[EnumAbbreviation("g")]
	Grams,
	[EnumAbbreviation("oz")]
	Ounces
}
