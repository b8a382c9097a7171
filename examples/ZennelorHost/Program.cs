using System;
using System.Linq;
using System.Windows;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Devices;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Log;
using Prism.Events;
using Prism.Ioc;

namespace PrisaDex.Host
{
    /// <summary>
    /// Does the platform's part: the container with the host's services, the module loaded on it,
    /// the driver created through the registry, and one window that drives it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var container = new UnityContainerExtension();
            ContainerLocator.Container = container;
            container.RegisterSingleton<IDriverRegistry, DriverRegistry>();
            container.RegisterSingleton<IDataFeedEngine, DataFeedEngine>();
            container.RegisterSingleton<ILoggerFacade, TextLogger>();
            container.RegisterInstance<IUserPreferences>(new UserPreferences
            {
                PreferredTemperatureDigits = 4, PreferredTemperatureUnits = TemperatureUnits.Celsius
            });
            container.RegisterSingleton<IScpiCommunicator, ZennelorMk2000BDevice>();
            container.RegisterSingleton<IEventAggregator, EventAggregator>();
            container.RegisterSingleton<IGlobalExecutionService, GlobalExecutionService>();
            container.Register<ITimer, DispatcherTimerAdapter>();

            var module = new ZennelorMk2000BModule();
            module.RegisterTypes(container);
            module.OnInitialized(container);

            var driverInfo = container.Resolve<IDriverRegistry>().Drivers.First(info => info.DriverName == "Zennelor");
            var settings = driverInfo.Factory(null).GetDefaultSettings();
            // Without --device the driver runs its simulator; with it, it talks to the device stand-in.
            settings.IsSimulated = !args.Contains("--device");
            var driver = driverInfo.Factory(settings);

            new Application().Run(new HostWindow(container, driver, settings));
        }
    }
}
