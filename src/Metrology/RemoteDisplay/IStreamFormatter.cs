using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

public interface IStreamFormatter
{
	/// <summary>
	/// Returns a whole line, CR LF included, ready to write.
	/// </summary>
	string Format(Snapshot snapshot);
}
