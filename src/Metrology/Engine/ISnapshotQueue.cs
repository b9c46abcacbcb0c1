/*
 * Collects snapshots, returns a scale's current one, and can inhibit a scale until reset.
 */
using Core.Metrology.Data;

namespace Core.Metrology.Engine;

public interface ISnapshotQueue
{
	void Add(Snapshot snapshot);
	IEnumerable<Snapshot> All();
	void Clear();
	Snapshot? GetCurrentSnapshot(int indicatorId, int scaleId);
	void InhibitScaleUntilReset(int indicatorId, int scaleId);
}
