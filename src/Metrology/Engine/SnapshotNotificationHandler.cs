/*
 * Handles each MediatR SnapshotNotification by adding its snapshot to two queues: the local
 * snapshot queue, which feeds the SignalR hub, and the remote display queue. The work is
 * synchronous, so the handler returns an already completed task.
 */
using System.Diagnostics.CodeAnalysis;
using Core.Metrology.Engine.Messages;
using Core.Metrology.RemoteDisplay;
using MediatR;

namespace Core.Metrology.Engine;

[ExcludeFromCodeCoverage]
public class SnapshotNotificationHandler : INotificationHandler<SnapshotNotification>
{
	public SnapshotNotificationHandler(ISnapshotQueue snapshotQueue, IRemoteQueue remoteQueue)
	{
		m_snapshotQueue = Guard.Against.Null(snapshotQueue);
		m_remoteQueue = Guard.Against.Null(remoteQueue);
	}
	public Task Handle(SnapshotNotification notification, CancellationToken cancellationToken)
	{
		var snapshot = notification.Snapshot;
		m_snapshotQueue.Add(snapshot);
		m_remoteQueue.Add(snapshot);
		return Task.CompletedTask;
	}
	private readonly IRemoteQueue m_remoteQueue;
	private readonly ISnapshotQueue m_snapshotQueue;
}
