using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Log;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Ioc;
using Prism.Regions;
using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

namespace PrisaDex.Tests;

/// <summary>
/// A timer that ticks when the test says so, and only while started.
/// </summary>
internal sealed class ManualTimer : ITimer
{
    public TimeSpan Interval { get; set; }

    public bool IsEnabled { get; private set; }

    public event EventHandler Tick;

    public void Start() => IsEnabled = true;

    public void Stop() => IsEnabled = false;

    public void Fire()
    {
        if (IsEnabled)
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>
/// Answers each query from a table and records every write.
/// </summary>
internal sealed class RecordingCommunicator : IScpiCommunicator
{
    public Dictionary<string, string> Replies { get; } = new();

    public List<string> Writes { get; } = new();

    public string Query(string command) => Replies[command];

    public void Write(string command) => Writes.Add(command);
}

internal sealed class RecordingRegionManager : IRegionManager
{
    public List<(string Region, string Source, NavigationParameters Parameters)> Requests { get; } = new();

    public void RequestNavigate(string regionName, string source, Action<NavigationResult> navigationCallback,
        NavigationParameters navigationParameters)
    {
        Requests.Add((regionName, source, navigationParameters));
    }
}

/// <summary>
/// The host's part: the container with the host's services and the module initialized on it, as
/// the platform does; drivers come from the registry's factory.
/// </summary>
internal sealed class Host
{
    private readonly List<ManualTimer> timers = new();

    public Host()
    {
        Container.RegisterInstance<IDriverRegistry>(Registry);
        Container.RegisterInstance<IDataFeedEngine>(new DataFeedEngine());
        Container.RegisterInstance<ILoggerFacade>(new TextLogger());
        Container.RegisterInstance<IUserPreferences>(new UserPreferences
        {
            PreferredTemperatureDigits = 4, PreferredTemperatureUnits = TemperatureUnits.Celsius
        });
        Container.RegisterInstance<IScpiCommunicator>(Communicator);
        Container.RegisterCustomFactory<ITimer>(() =>
        {
            var timer = new ManualTimer();
            timers.Add(timer);
            return timer;
        });
        new ZennelorMk2000BModule().OnInitialized(Container);
    }

    public UnityContainerExtension Container { get; } = new();

    public DriverRegistry Registry { get; } = new();

    public RecordingCommunicator Communicator { get; } = new();

    /// <summary>
    /// The last timer made: a simulator's, once one is made.
    /// </summary>
    public ManualTimer LastTimer => timers.Last();

    public ZennelorMk2000BDriver CreateDriver(bool simulated, Action<ZennelorMk2000BSettings> configure = null)
    {
        var driverInfo = Registry.Drivers.Single(info => info.DriverName == "Zennelor");
        var settings = (ZennelorMk2000BSettings)driverInfo.Factory(null).GetDefaultSettings();
        settings.IsSimulated = simulated;
        configure?.Invoke(settings);
        var driver = (ZennelorMk2000BDriver)driverInfo.Factory(settings);
        // AddToMonitorPane makes the channels, through a WPF view that can't load here.
        typeof(ZennelorMk2000BDriver).GetMethod("InstantiateDataChannels", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(driver, null);
        return driver;
    }

    /// <summary>
    /// Ticks, pausing a moment each time for a waiting driver, until done or the limit is reached.
    /// </summary>
    public bool TickUntil(Func<bool> done, int limit = 3000)
    {
        for (var tick = 0; tick < limit && !done(); tick++)
        {
            Tick();
            Thread.Sleep(1);
        }

        return done();
    }

    /// <summary>
    /// One period of every running timer, in the order they were made.
    /// </summary>
    public void Tick()
    {
        foreach (var timer in timers.ToList())
        {
            timer.Fire();
        }
    }
}
