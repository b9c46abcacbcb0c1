namespace Data;

/// <summary>
/// One configured indicator and the scales it weighs.
/// </summary>
public class Indicator
{
	public int Id { get; set; }
	public string IndicatorType { get; set; } = string.Empty;
	public string IpAddress { get; set; } = string.Empty;
	public int Port { get; set; }
	public List<Scale> Scales { get; set; } = new();
}
