/*
 * A reading's state, each with a description that EnumDescriptionAttribute.FromMember returns.
 */
namespace Core.Metrology.Data;

public enum SnapshotStatus
{
	[EnumDescription("Valid")]
	Valid,
	[EnumDescription("Invalid")]
	Invalid,
	[EnumDescription("Overload")]
	Overload,
	[EnumDescription("Motion")]
	Motion,
	[EnumDescription("Center of Zero")]
	CenterOfZero
}
