using System.Reflection;

namespace Core.Metrology.Data;

[AttributeUsage(AttributeTargets.Field)]
public sealed class EnumDescriptionAttribute : Attribute
{
	public EnumDescriptionAttribute(string description)
	{
		Description = Guard.Against.NullOrEmpty(description);
	}
	public string Description { get; }
	/// <summary>
	/// The description given to an enum member, or the member's name when it has none.
	/// </summary>
	public static string FromMember(Enum member)
	{
		return member.GetType().GetField(member.ToString())?.GetCustomAttribute<EnumDescriptionAttribute>()?.Description ?? member.ToString();
	}
}
