/*
 * Drives the licensing decorator around a CountingSnapshots that only counts calls, with a
 * FastPeriodicFactory so that the trial's timer fires within 20 ms. With LicenseManager as built
 * here, the run is a trial and must stop the inner snapshots once, then refuse both a restart and
 * a new start. With Licensed, nothing stops and a restart passes through.
 */
using Core.Licensing;
using Core.Metrology;
using Core.Metrology.Engine;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests;

public class TrialTests
{
	[Fact]
	public async Task TrialExpiryStopsTheSnapshotsAndRefusesARestart()
	{
		var snapshots = new CountingSnapshots();
		var decorator = new LicensableSnapshotsDecorator(NullLogger<LicensableSnapshotsDecorator>.Instance, new LicenseManager(), new FastPeriodicFactory(), snapshots);

		await decorator.StartAsync();
		ProgramRun.WaitFor(() => snapshots.Stops == 1);

		Assert.False(await decorator.RestartAsync());
		await decorator.StartAsync();
		// That is five 20 ms ticks, enough time for a repeated stop or a second start to show up
		// in the counts.
		Thread.Sleep(100);
		Assert.Equal((1, 1, 0), (snapshots.Starts, snapshots.Stops, snapshots.Restarts));
	}

	[Fact]
	public async Task ALicensedRunSetsNoExpiry()
	{
		var snapshots = new CountingSnapshots();
		var decorator = new LicensableSnapshotsDecorator(NullLogger<LicensableSnapshotsDecorator>.Instance, new Licensed(), new FastPeriodicFactory(), snapshots);

		await decorator.StartAsync();
		// That is ten ticks without a stop.
		Thread.Sleep(200);

		Assert.Equal(0, snapshots.Stops);
		Assert.True(await decorator.RestartAsync());
	}

	/// <summary>
	/// Every trigger, the 60-minute trial's among them, fires every 20 ms.
	/// </summary>
	private sealed class FastPeriodicFactory : IPeriodicFactory
	{
		public IPeriodic Create(TimeSpan period)
		{
			// The requested period is ignored.
			return new Periodic(NullLogger<Periodic>.Instance, TimeSpan.FromMilliseconds(20));
		}
	}

	private sealed class Licensed : ILicenseManager
	{
		public bool IsTrialMode()
		{
			return false;
		}
	}

	private sealed class CountingSnapshots : ISnapshots
	{
		public int Starts;
		public int Stops;
		public int Restarts;
		public Task StartAsync(CancellationToken token = default)
		{
			Starts++;
			return Task.CompletedTask;
		}
		public Task StopAsync()
		{
			Stops++;
			return Task.CompletedTask;
		}
		public Task<bool> RestartAsync(CancellationToken token = default)
		{
			Restarts++;
			return Task.FromResult(true);
		}
		public void ZeroScale(int indicatorId, int scaleId)
		{
		}
	}
}
