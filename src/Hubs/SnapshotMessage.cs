namespace Core.Hubs;

/// <summary>
/// The scale's status with its status text and whether it can be used for a weighment.
/// </summary>
public class SnapshotMessage : ScaleStatusMessage
{
	public string StatusText { get; set; } = string.Empty;
	public bool CanUseForWeighment { get; set; }
}
