/*
 * Keeps the latest snapshot per indicator and scale and broadcasts every cached entry to SignalR
 * clients on each tick of a periodic trigger started in the constructor. Add replaces the cached
 * entry under a lock. A scale can be inhibited, after which its new snapshots are marked as
 * waiting for a transaction reset. Each broadcast sends a status message and a snapshot message
 * per entry, and entries older than the configured age are replaced by invalid copies.
 */
using Core.Hubs;
using Core.Metrology.Data;
using Microsoft.AspNetCore.SignalR;

namespace Core.Metrology.Engine;

public class SnapshotQueue : ISnapshotQueue, IDisposable
{
	public SnapshotQueue(IHubContext<WeightHub> hubContext, IPeriodic trigger, IDateTime dateTime, int maxSnapshotAgeSeconds)
	{
		// The age limit must be 1 to 10 seconds; with 3, a snapshot obtained 3.5 seconds ago is
		// sent as invalid.
		m_maxSnapshotAge = TimeSpan.FromSeconds(Guard.Against.OutOfRange(maxSnapshotAgeSeconds, 1, 10));
		m_dateTime = Guard.Against.Null(dateTime);
		m_trigger = Guard.Against.Null(trigger);
		m_hubContext = Guard.Against.Null(hubContext);
		m_snapshotCache = new Dictionary<string, Snapshot>();
		m_inhibitScaleState = new Dictionary<string, bool>();
		m_trigger.Start(SendAllAsync);
	}
	public void Dispose()
	{
		m_trigger.StopAsync().GetAwaiter().GetResult();
		GC.SuppressFinalize(this);
	}
	public void Add(Snapshot snapshot)
	{
		// If the lock can't be taken within 50 ms, the snapshot is dropped without error, and a
		// later Add for the same key overwrites the entry.
		if (Monitor.TryEnter(m_cacheLock, LOCK_TIMEOUT_MS))
		{
			try
			{
				string key = GetKey(snapshot);
				m_snapshotCache[key] = snapshot;

				// Every cached key gets an inhibit flag that defaults to not inhibited, so the
				// indexer below can't throw.
				m_inhibitScaleState.TryAdd(key, false);
				if (m_inhibitScaleState[key])
				{
					// The with expression creates a copy with the flag set and replaces the entry
					// just stored.
					m_snapshotCache[key] = m_snapshotCache[key] with
					{ WaitingForTransactionReset = true };
				}
			}
			finally
			{
				Monitor.Exit(m_cacheLock);
			}
		}
	}

	public IEnumerable<Snapshot> All()
	{
		List<Snapshot> snapshots;
		lock (m_cacheLock)
		{
			snapshots = m_snapshotCache.Values.ToList();
		}

		return snapshots;
	}
	public void Clear()
	{
		lock (m_cacheLock)
		{
			// Only snapshots are cleared; the inhibit flags remain, so an inhibited scale stays
			// inhibited.
			m_snapshotCache.Clear();
		}
	}
	public Snapshot? GetCurrentSnapshot(int indicatorId, int scaleId)
	{
		var key = GetKey(indicatorId, scaleId);
		lock (m_cacheLock)
		{
			if (m_snapshotCache.TryGetValue(key, out var snapshot))
			{
				return snapshot;
			}
		}

		return null;
	}
	public void InhibitScaleUntilReset(int indicatorId, int scaleId)
	{
		var key = GetKey(indicatorId, scaleId);
		lock (m_cacheLock)
		{
			m_inhibitScaleState[key] = true;
		}
	}
	private bool CanUseSnapshotForWeighment(Snapshot item)
	{
		// A snapshot is usable only when it is valid, its scale is not inhibited and its weight is
		// strictly positive, so a zero weight is rejected.
		return item.Status == SnapshotStatus.Valid && IsScaleInhibited(item.IndicatorId, item.ScaleId) == false && item.Weight.Value > 0M;
	}
	private static string GetKey(Snapshot snapshot)
	{
		return GetKey(snapshot.IndicatorId, snapshot.ScaleId);
	}

	private static string GetKey(int indicatorId, int scaleId)
	{
		// The key puts the scale first and the indicator second; indicator 2 on scale 5 gives
		// S:5-I:2.
		return $"S:{scaleId}-I:{indicatorId}";
	}
	private bool IsScaleInhibited(int indicatorId, int scaleId)
	{
		var key = GetKey(indicatorId, scaleId);
		lock (m_cacheLock)
		{
			return m_inhibitScaleState.ContainsKey(key) && m_inhibitScaleState[key];
		}
	}
	private bool IsSnapshotTooOld(Snapshot snapshot)
	{
		return m_dateTime.Now - snapshot.Obtained > m_maxSnapshotAge;
	}
	private async Task PostToHubAsync(Snapshot item)
	{
		await m_hubContext.Clients.All.SendAsync("ScaleStatusMessage", new ScaleStatusMessage { ScaleName = item.ScaleName, ScaleId = item.ScaleId, IndicatorId = item.IndicatorId, Valid = Snapshot.IsValid(item), Weight = item.Weight.FormattedWeight, Units = EnumAbbreviationAttribute.FromMember(item.Weight.Units) }, CancellationToken.None).ConfigureAwait(false);
		await m_hubContext.Clients.All.SendAsync("SnapshotMessage", new SnapshotMessage { ScaleName = item.ScaleName, ScaleId = item.ScaleId, IndicatorId = item.IndicatorId, Weight = item.Weight.FormattedWeight, Units = EnumAbbreviationAttribute.FromMember(item.Weight.Units), Valid = Snapshot.IsValid(item), StatusText = EnumDescriptionAttribute.FromMember(item.Status), CanUseForWeighment = CanUseSnapshotForWeighment(item) }, CancellationToken.None).ConfigureAwait(false);
	}
	private async Task SendAllAsync()
	{
		// The loop works on a copy taken by All, so Add can proceed while the messages are
		// awaited.
		var snapshots = All();
		foreach (var snapshot in snapshots)
		{
			if (IsSnapshotTooOld(snapshot))
			{
				await PostToHubAsync(Snapshot.InvalidFromExisting(snapshot)).ConfigureAwait(false);
			}
			else
			{
				await PostToHubAsync(snapshot).ConfigureAwait(false);
			}
		}
	}
	private const int LOCK_TIMEOUT_MS = 50;
	private readonly object m_cacheLock = new();
	private readonly IDateTime m_dateTime;
	private readonly IHubContext<WeightHub> m_hubContext;
	private readonly Dictionary<string, bool> m_inhibitScaleState;
	private readonly TimeSpan m_maxSnapshotAge;
	private readonly Dictionary<string, Snapshot> m_snapshotCache;
	private readonly IPeriodic m_trigger;
}
