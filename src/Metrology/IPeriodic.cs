namespace Core.Metrology;

/// <summary>
/// Runs an action at the end of each period until stopped.
/// </summary>
public interface IPeriodic
{
	bool IsStarted { get; }
	void Start(Func<Task> action);
	Task StopAsync();
}
