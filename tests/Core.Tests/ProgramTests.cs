/*
 * Runs the whole program against a TcpPeer indicator and display from ProgramRun, and checks what
 * comes out: snapshots and statuses on the hub, fixed-width lines and lights on the display, and W
 * and Z commands at the indicator. Each test starts both peers before ProgramRun, because the run
 * is configured with their ports. It then waits through ProgramRun.WaitFor, which fails after 15
 * seconds, rather than sleeping for a fixed time.
 */
using System.Collections.Concurrent;
using Core.Metrology.Engine;
using Core.Metrology.RemoteDisplay;
using Xunit;

namespace Core.Tests;

public class ProgramTests
{
	[Fact]
	public async Task EachScaleReachesTheHubAndItsDisplay()
	{
		var commands = new ConcurrentQueue<string>();
		var displayed = new ConcurrentQueue<string>();
		using var indicator = new TcpPeer(ProgramRun.Indicator(commands));
		using var display = new TcpPeer(ProgramRun.Display(displayed));
		await using var run = new ProgramRun(indicator.Port, display.Port);

		foreach (var scaleId in new[] { 1, 2 })
		{
			// Indicator 1 polls scales 1 and 2 with W1 and W2, and both get the same reading, so
			// each scale must show up as a valid 125.5 lb snapshot and as a status.
			ProgramRun.WaitFor(() => run.SnapshotMessages.Any(m => m.IndicatorId == 1 && m.ScaleId == scaleId && m.Weight == "125.5" && m.Valid && m.Units == "lb"));
			ProgramRun.WaitFor(() => run.StatusMessages.Any(m => m.ScaleId == scaleId && m.Weight == "125.5" && m.Valid));
		}
		ProgramRun.WaitFor(() => string.Concat(displayed).Contains(ProgramRun.READING));
		Assert.Contains("W1\r", commands);
		Assert.Contains("W2\r", commands);
	}

	[Fact]
	public async Task AStaleSnapshotGoesOutInvalidToTheHubAndTheDisplay()
	{
		var displayed = new ConcurrentQueue<string>();
		using var indicator = new TcpPeer(ProgramRun.Indicator(new ConcurrentQueue<string>()));
		using var display = new TcpPeer(ProgramRun.Display(displayed));
		await using var run = new ProgramRun(indicator.Port, display.Port);
		ProgramRun.WaitFor(() => string.Concat(displayed).Contains(ProgramRun.READING));

		indicator.Dispose();

		ProgramRun.WaitFor(() => run.SnapshotMessages.Any(m => m.ScaleId == 1 && !m.Valid && m.StatusText == "Invalid"));
		ProgramRun.WaitFor(() => string.Concat(displayed).Contains("\u0002   125.5LGI\r\n"));
	}

	[Fact]
	public async Task AReplyThatDoesNotParseReopensTheLink()
	{
		var connections = 0;
		var commands = new ConcurrentQueue<string>();
		var answer = ProgramRun.Indicator(commands);
		using var indicator = new TcpPeer(stream =>
		{
			// The first connection reads one command, answers garbage and then holds the link open
			// for 30 seconds, which is past the 15-second wait, so a valid snapshot can only come
			// from a second connection that falls through to the normal indicator.
			if (Interlocked.Increment(ref connections) == 1)
			{
				TcpPeer.Read(stream);
				TcpPeer.Write(stream, "garbage\r\n");
				Thread.Sleep(30000);
			}
			answer(stream);
		});
		using var display = new TcpPeer(ProgramRun.Display(new ConcurrentQueue<string>()));
		await using var run = new ProgramRun(indicator.Port, display.Port);

		ProgramRun.WaitFor(() => run.SnapshotMessages.Any(m => m.Valid));
		Assert.Equal(2, connections);
	}

	[Fact]
	public async Task ZeroScaleReachesTheIndicator()
	{
		var commands = new ConcurrentQueue<string>();
		using var indicator = new TcpPeer(ProgramRun.Indicator(commands));
		using var display = new TcpPeer(ProgramRun.Display(new ConcurrentQueue<string>()));
		await using var run = new ProgramRun(indicator.Port, display.Port);
		ProgramRun.WaitFor(() => commands.Contains("W2\r"));

		run.Resolve<ISnapshots>().ZeroScale(1, 2);

		// This assert does not wait, so Z2 must already be queued when ZeroScale returns; the
		// indicator queues each command before it answers OK.
		Assert.Contains("Z2\r", commands);
	}

	[Fact]
	public async Task SnapshotQueueKeepsTheLatestAndInhibitsAScaleUntilReset()
	{
		using var indicator = new TcpPeer(ProgramRun.Indicator(new ConcurrentQueue<string>()));
		using var display = new TcpPeer(ProgramRun.Display(new ConcurrentQueue<string>()));
		await using var run = new ProgramRun(indicator.Port, display.Port);
		var queue = run.Resolve<ISnapshotQueue>();
		ProgramRun.WaitFor(() => run.SnapshotMessages.Any(m => m.ScaleId == 1 && m.CanUseForWeighment));

		Assert.Equal(125.5M, queue.GetCurrentSnapshot(1, 1)!.Weight.Value);
		queue.InhibitScaleUntilReset(1, 1);
		ProgramRun.WaitFor(() => queue.GetCurrentSnapshot(1, 1)!.WaitingForTransactionReset);
		// Clearing drops the messages from before the inhibit; more than one later scale 1 message
		// is awaited, none may be usable, and scale 2 still must be.
		run.SnapshotMessages.Clear();
		ProgramRun.WaitFor(() => run.SnapshotMessages.Count(m => m.ScaleId == 1) > 1);
		Assert.All(run.SnapshotMessages.Where(m => m.ScaleId == 1), m => Assert.False(m.CanUseForWeighment));
		Assert.Contains(run.SnapshotMessages, m => m.ScaleId == 2 && m.CanUseForWeighment);
		// Clear empties the current snapshots, yet scale 1 comes back still waiting for a
		// transaction reset, so the inhibit outlives Clear.
		queue.Clear();
		Assert.Null(queue.GetCurrentSnapshot(1, 2));
		ProgramRun.WaitFor(() => queue.GetCurrentSnapshot(1, 1) is not null);
		Assert.True(queue.GetCurrentSnapshot(1, 1)!.WaitingForTransactionReset);
	}

	[Fact]
	public async Task RemoteQueueSetsTheLightsAndRestarts()
	{
		var displayed = new ConcurrentQueue<string>();
		using var indicator = new TcpPeer(ProgramRun.Indicator(new ConcurrentQueue<string>()));
		using var display = new TcpPeer(ProgramRun.Display(displayed));
		await using var run = new ProgramRun(indicator.Port, display.Port);
		var queue = run.Resolve<IRemoteQueue>();
		ProgramRun.WaitFor(() => string.Concat(displayed).Contains(ProgramRun.READING));

		queue.SetLights(1, 1, LightState.Red);
		queue.SetLights(1, 1, LightState.Green);
		queue.SetLights(1, 1, LightState.Off);
		ProgramRun.WaitFor(() => new[] { "LIGHT RED\r\n", "LIGHT GREEN\r\n", "LIGHT OFF\r\n" }.All(string.Concat(displayed).Contains));
		await queue.RestartAsync();

		// The restart must bring a second display connection, counted by the CONNECTED marker.
		ProgramRun.WaitFor(() => displayed.Count(text => text == ProgramRun.CONNECTED) == 2);
	}
}
