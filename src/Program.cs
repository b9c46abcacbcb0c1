/*
 * Builds the web host with Autofac as its container, and registers the metrology services, the
 * MediatR handlers of this assembly and SignalR. It maps the weight hub and ties polling to the
 * host's lifetime. Indicators, PollPeriod, SendPeriod and MaxSnapshotAgeSeconds come from
 * configuration. Snapshots starts once the application has started and stops when the application
 * begins stopping, and each lifetime callback blocks until that call is done.
 */
using Autofac;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Core.Hubs;
using Core.Licensing;
using Core.Metrology;
using Core.Metrology.Devices;
using Core.Metrology.Engine;
using Core.Metrology.RemoteDisplay;
using Data;

var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
builder.Host.ConfigureContainer<ContainerBuilder>(container =>
{
	var settings = builder.Configuration;
	// Both queues get a trigger of their own at the send period.
	var trigger = new ResolvedParameter((parameter, _) => parameter.Name == "trigger", (_, context) => context.Resolve<IPeriodicFactory>().Create(settings.GetValue<TimeSpan>("SendPeriod")));
	// Both queues receive this age limit through a constructor parameter of this name.
	var maxSnapshotAgeSeconds = new NamedParameter("maxSnapshotAgeSeconds", settings.GetValue<int>("MaxSnapshotAgeSeconds"));
	// A missing Indicators section registers an empty list, so no indicator is polled.
	container.RegisterInstance(settings.GetSection("Indicators").Get<List<Indicator>>() ?? new List<Indicator>()).As<IReadOnlyList<Indicator>>();
	container.RegisterType<Periodic>().As<IPeriodic>();
	container.RegisterType<PeriodicFactory>().As<IPeriodicFactory>();
	container.RegisterType<SystemDateTime>().As<IDateTime>();
	container.RegisterType<LicenseManager>().As<ILicenseManager>();
	container.RegisterType<RiceLakeIndicatorDevice>().As<IIndicatorDevice>();
	container.RegisterType<IndicatorPoller>();
	container.RegisterType<IndicatorPollerFactory>().As<IIndicatorPollerFactory>();
	// One Snapshots serves the whole application, so StopAsync and ZeroScale see the pollers that
	// StartAsync kept.
	container.RegisterType<Snapshots>().As<ISnapshots>().WithParameter("pollPeriod", settings.GetValue<TimeSpan>("PollPeriod")).SingleInstance();
	// Resolving ISnapshots gives a LicensableSnapshotsDecorator wrapped around that single
	// Snapshots.
	container.RegisterDecorator<LicensableSnapshotsDecorator, ISnapshots>();
	container.RegisterType<SnapshotQueue>().As<ISnapshotQueue>().WithParameter(trigger).WithParameter(maxSnapshotAgeSeconds).SingleInstance();
	container.RegisterType<RiceLakeStreamFormatter>().As<IStreamFormatter>();
	container.RegisterType<RemoteDisplayFactory>().As<IRemoteDisplayFactory>();
	container.RegisterType<RemoteQueue>().As<IRemoteQueue>().WithParameter(trigger).WithParameter(maxSnapshotAgeSeconds).SingleInstance();
});
builder.Services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<Program>());
builder.Services.AddSignalR();

var app = builder.Build();
app.MapHub<WeightHub>("/weightHub");
var snapshots = app.Services.GetRequiredService<ISnapshots>();
app.Lifetime.ApplicationStarted.Register(() => snapshots.StartAsync().GetAwaiter().GetResult());
app.Lifetime.ApplicationStopping.Register(() => snapshots.StopAsync().GetAwaiter().GetResult());
app.Run();
