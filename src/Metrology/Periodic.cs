namespace Core.Metrology;

/// <summary>
/// Runs the action at the end of each period on a background loop. An action's exception is
/// logged and the loop goes on.
/// </summary>
public class Periodic : IPeriodic
{
	public Periodic(ILogger<Periodic> logger, TimeSpan period)
	{
		m_logger = Guard.Against.Null(logger);
		m_period = Guard.Against.NegativeOrZero(period);
	}
	public bool IsStarted => m_cancellation is not null;
	public void Start(Func<Task> action)
	{
		Guard.Against.Null(action);
		lock (m_lock)
		{
			// A second Start while running does nothing.
			if (m_cancellation is null)
			{
				m_cancellation = new CancellationTokenSource();
				var token = m_cancellation.Token;
				_ = Task.Run(() => RunAsync(action, token));
			}
		}
	}
	/// <summary>
	/// Ends the loop without waiting for a running action, so an action may stop its own trigger.
	/// </summary>
	public Task StopAsync()
	{
		lock (m_lock)
		{
			m_cancellation?.Cancel();
			m_cancellation = null;
		}

		return Task.CompletedTask;
	}
	private async Task RunAsync(Func<Task> action, CancellationToken token)
	{
		using var timer = new PeriodicTimer(m_period);
		try
		{
			while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
			{
				try
				{
					await action().ConfigureAwait(false);
				}
				catch (Exception e)
				{
					m_logger.LogError(e, "{Message}", e.Message);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Stopped.
		}
	}
	private readonly object m_lock = new();
	private readonly ILogger<Periodic> m_logger;
	private readonly TimeSpan m_period;
	private CancellationTokenSource? m_cancellation;
}
