/*
 * Reads the local system clock on each call.
 */
namespace Core.Metrology;

public class SystemDateTime : IDateTime
{
	public DateTime Now => DateTime.Now;
}
