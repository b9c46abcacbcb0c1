namespace Core.Metrology.Data;

/// <summary>
/// One reading of one scale, as obtained from its indicator.
/// </summary>
public record Snapshot(int IndicatorId, int ScaleId, string ScaleName, Weight Weight, Mode Mode, SnapshotStatus Status, DateTime Obtained)
{
	public bool WaitingForTransactionReset { get; init; }
	public static bool IsValid(Snapshot snapshot)
	{
		return snapshot.Status is not (SnapshotStatus.Invalid or SnapshotStatus.Overload);
	}
	public static Snapshot InvalidFromExisting(Snapshot snapshot)
	{
		return snapshot with { Status = SnapshotStatus.Invalid };
	}
}
