using System.Reflection;

namespace Core.Metrology.Data;

[AttributeUsage(AttributeTargets.Field)]
public sealed class EnumAbbreviationAttribute : Attribute
{
	public EnumAbbreviationAttribute(string abbreviation)
	{
		Abbreviation = Guard.Against.NullOrEmpty(abbreviation);
	}
	public string Abbreviation { get; }
	/// <summary>
	/// The abbreviation given to an enum member, or the member's name when it has none.
	/// </summary>
	public static string FromMember(Enum member)
	{
		return member.GetType().GetField(member.ToString())?.GetCustomAttribute<EnumAbbreviationAttribute>()?.Abbreviation ?? member.ToString();
	}
}
