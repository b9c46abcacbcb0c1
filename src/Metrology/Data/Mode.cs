/*
 * Whether a reading is a gross weight or a net weight.
 */
namespace Core.Metrology.Data;

public enum Mode
{
	Gross,
	Net
}
