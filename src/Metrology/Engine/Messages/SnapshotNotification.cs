/*
 * MediatR notification that carries one snapshot to its handlers.
 */
using Core.Metrology.Data;
using MediatR;

namespace Core.Metrology.Engine.Messages;

public record SnapshotNotification(Snapshot Snapshot) : INotification;
