/*
 * Keeps the latest snapshot per indicator and scale. On each tick of a periodic trigger, it sends
 * each snapshot to a remote display that the display factory creates on first use. Snapshots older
 * than the configured age are sent as invalid copies. Display lights can be set per scale.
 * RestartAsync stops the trigger, drops the cached snapshots and displays, then starts the trigger
 * again.
 */
using System.Collections.Concurrent;
using Core.Metrology.Data;

namespace Core.Metrology.RemoteDisplay;

public class RemoteQueue : IRemoteQueue
{
	public RemoteQueue(ILogger<RemoteQueue> logger, IPeriodic trigger, IDateTime dateTime, IRemoteDisplayFactory displayFactory, int maxSnapshotAgeSeconds)
	{
		logger.LogInformation("Creating Remote Queue...");
		m_dateTime = Guard.Against.Null(dateTime);
		m_displayFactory = Guard.Against.Null(displayFactory);
		m_logger = Guard.Against.Null(logger);
		m_trigger = Guard.Against.Null(trigger);
		m_maxSnapshotAge = TimeSpan.FromSeconds(Guard.Against.OutOfRange(maxSnapshotAgeSeconds, 1, 10));
		m_snapshotCache = new Dictionary<string, Snapshot>();
		m_trigger.Start(SendAllAsync);
	}
	public void SetLights(int indicatorId, int scaleId, LightState lightState)
	{
		var key = GetKey(indicatorId, scaleId);
		// Nothing happens when no display has been created yet for this key, and any unlisted
		// light state clears the lights.
		if (m_displays.TryGetValue(key, out var display))
		{
			switch (lightState)
			{
				case LightState.Red:
					display.SetRedLight();
					break;
				case LightState.Green:
					display.SetGreenLight();
					break;
				case LightState.Off:
				default:
					display.ClearLights();
					break;
			}
		}
	}
	public async Task RestartAsync(CancellationToken cancellationToken = default)
	{
		// Stopping first keeps a tick from sending while the caches are cleared. If cancellation
		// is seen between steps, the method returns with the trigger left stopped.
		await m_trigger.StopAsync().ConfigureAwait(false);
		if (cancellationToken.IsCancellationRequested)
		{
			return;
		}

		Clear();
		if (cancellationToken.IsCancellationRequested)
		{
			return;
		}

		m_displays.Clear();
		if (cancellationToken.IsCancellationRequested)
		{
			return;
		}

		m_trigger.Start(SendAllAsync);
	}
	public void Add(Snapshot snapshot)
	{
		// If the lock isn't acquired within 50 ms, the snapshot is dropped without error.
		if (Monitor.TryEnter(m_cacheLock, LOCK_TIMEOUT_MS))
		{
			try
			{
				var key = GetKey(snapshot);
				if (m_snapshotCache.ContainsKey(key))
				{
					m_snapshotCache[key] = snapshot;
				}
				else
				{
					m_snapshotCache.Add(key, snapshot);
				}
			}
			finally
			{
				Monitor.Exit(m_cacheLock);
			}
		}
	}
	public void Clear()
	{
		lock (m_cacheLock)
		{
			m_snapshotCache.Clear();
		}
	}
	public void Dispose()
	{
		m_trigger.StopAsync().GetAwaiter().GetResult();
	}
	private IEnumerable<Snapshot> All()
	{
		List<Snapshot> snapshots;
		lock (m_cacheLock)
		{
			snapshots = m_snapshotCache.Values.ToList();
		}

		return snapshots;
	}
	private static string GetKey(Snapshot snapshot)
	{
		return GetKey(snapshot.IndicatorId, snapshot.ScaleId);
	}
	private static string GetKey(int indicatorId, int scaleId)
	{
		return $"S:{scaleId}-I:{indicatorId}";
	}
	private bool IsSnapshotTooOld(Snapshot snapshot)
	{
		return m_dateTime.Now - snapshot.Obtained > m_maxSnapshotAge;
	}
	private async Task SendAllAsync()
	{
		var snapshots = All();
		foreach (var snapshot in snapshots)
		{
			var key = GetKey(snapshot);
			// A display is created only once per key. If creation throws, the error is logged and
			// creation is tried again on the next tick.
			if (m_displays.ContainsKey(key) == false)
			{
				IRemoteDisplay? display = null;
				try
				{
					display = await m_displayFactory.CreateAsync(snapshot.IndicatorId, snapshot.ScaleId).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					m_logger.LogError(e, "{Message}", e.Message);
				}

				if (display is not null)
				{
					m_displays.TryAdd(key, display);
				}
			}

			try
			{
				// If no display exists for the key, or sending throws, the exception is swallowed
				// and the loop moves on to the next snapshot.
				m_displays[key].SendSnapshot(IsSnapshotTooOld(snapshot) ? Snapshot.InvalidFromExisting(snapshot) : snapshot);
			}
			catch (Exception)
			{
				// Do nothing
			}
		}
	}
	private const int LOCK_TIMEOUT_MS = 50;
	private readonly object m_cacheLock = new();
	private readonly IDateTime m_dateTime;
	private readonly ConcurrentDictionary<string, IRemoteDisplay> m_displays = new();
	private readonly IRemoteDisplayFactory m_displayFactory;
	private readonly ILogger<RemoteQueue> m_logger;
	private readonly TimeSpan m_maxSnapshotAge;
	private readonly Dictionary<string, Snapshot> m_snapshotCache;
	private readonly IPeriodic m_trigger;
}
