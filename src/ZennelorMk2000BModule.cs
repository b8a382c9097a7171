/*
 * Plugs the Zennelor MK2000B controller into the host when the module loads. It registers the
 * settings view for navigation and a factory that builds a simulator from settings plus a resolved
 * ITimer. It also registers the driver with the driver registry and marks that entry as a
 * controller. Both factories resolve from the stored container, so it must be assigned before
 * either runs.
 */
using System;
using System.Linq;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Log;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Regions;

namespace PrisaDex
{
    public class ZennelorMk2000BModule : IModule
    {
        private IContainerProvider container;

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // ZennelorMk2000BSettings.ShowProperties navigates to the settings view by this name.
            containerRegistry.RegisterForNavigation<ZennelorMk2000BSettingsView>();
        }

        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Kept because the simulator factory lambda and ZennelorMk2000BDriverFactory resolve
            // from the container later, after this method has returned.
            container = containerProvider;

            // The container hands out a Func, so each call with settings builds a new simulator,
            // with the ITimer resolved at the time of that call.
            container.RegisterCustomFactory<Func<ZennelorMk2000BSettings, ZennelorMk2000BSimulator>>(
                () => (ZennelorMk2000BSettings settings) =>
                {
                    var simulator = new ZennelorMk2000BSimulator(settings, container.Resolve<ITimer>());
                    
                    return simulator;
                });
            
            var driverRegistry = containerProvider.Resolve<IDriverRegistry>();
            RegisterZennelorMk2000BDriver(driverRegistry);
        }

        private void RegisterZennelorMk2000BDriver(IDriverRegistry registry)
        {
            // A driver with null settings is built so that Register gets an instance and its
            // DriverName can be used for the lookup below.
            var driver = ZennelorMk2000BDriverFactory(null);
            registry.Register(driver, ZennelorMk2000BDriverFactory);
            // First throws if no registered entry has this name; the category is set on the
            // registry's entry after Register has run.
            var driverInfo = registry.Drivers.First(di => di.DriverName == driver.DriverName);
            driverInfo.DriverCategory = DriverCategory.Controller;
        }

        private ZennelorMk2000BDriver ZennelorMk2000BDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<ZennelorMk2000BDriver>();
            driver.Settings = settings;

            return driver;
        }
    }
}
