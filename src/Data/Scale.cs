namespace Data;

/// <summary>
/// One scale of an indicator; without a remote display address the scale has no display.
/// </summary>
public class Scale
{
	public int Id { get; set; }
	public string Name { get; set; } = string.Empty;
	public string? RemoteDisplayIpAddress { get; set; }
	public int? RemoteDisplayPort { get; set; }
}
