namespace Core.Metrology;

/// <summary>
/// Clock seam so code reading the time can be given a fixed one.
/// </summary>
public interface IDateTime
{
	DateTime Now { get; }
}
