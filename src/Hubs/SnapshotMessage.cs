namespace Core.Hubs;

public class SnapshotMessage
{
	public int IndicatorId { get; set; }
	public int ScaleId { get; set; }
	public string ScaleName { get; set; } = string.Empty;
	public bool Valid { get; set; }
	public string Weight { get; set; } = string.Empty;
	public string Units { get; set; } = string.Empty;
	public string StatusText { get; set; } = string.Empty;
	public bool CanUseForWeighment { get; set; }
}
