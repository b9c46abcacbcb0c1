using Microsoft.AspNetCore.SignalR;

namespace Core.Hubs;

/// <summary>
/// Web clients only listen; SnapshotQueue pushes to them through the hub context.
/// </summary>
public class WeightHub : Hub
{
}
