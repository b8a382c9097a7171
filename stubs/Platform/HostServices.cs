// Stand-in for the host program's services that it hands the module through the container.
using System;
using System.Collections.Generic;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Mvvm;

namespace MCSPlatformCommon.Drivers
{
    public class DriverRegistry : IDriverRegistry
    {
        private readonly List<DriverInfo> drivers = new List<DriverInfo>();

        public IEnumerable<DriverInfo> Drivers => drivers;

        public void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory)
        {
            drivers.Add(new DriverInfo(driver.DriverName, factory));
        }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    /// <summary>
    /// Keeps the channels it is given, for the host to record.
    /// </summary>
    public class DataFeedEngine : IDataFeedEngine
    {
        private readonly List<DataChannel> dataChannels = new List<DataChannel>();

        public IReadOnlyList<DataChannel> DataChannels => dataChannels;

        public void AddRange(IEnumerable<DataChannel> channels) => dataChannels.AddRange(channels);
    }
}

namespace MCSPlatformCommon.Interfaces
{
    public class UserPreferences : IUserPreferences
    {
        public int PreferredTemperatureDigits { get; set; }

        public TemperatureUnits PreferredTemperatureUnits { get; set; }
    }

    public class GlobalExecutionService : IGlobalExecutionService
    {
    }

    /// <summary>
    /// The host's monitor panes, one a driver under the driver's name, all owned by one window and
    /// refreshed by one timer.
    /// </summary>
    public class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        private readonly Dictionary<string, MonitorPaneTemplate> templates = new Dictionary<string, MonitorPaneTemplate>();
        private readonly object owner;
        private readonly ITimer refreshTimer;

        public MonitorPaneTemplateService(object owner, ITimer refreshTimer)
        {
            this.owner = owner;
            this.refreshTimer = refreshTimer;
        }

        public string AddTemplate(InstrumentDriverBase driver)
        {
            templates[driver.Name] = new MonitorPaneTemplate(owner, refreshTimer, driver);
            return driver.Name;
        }

        public IMonitorPaneTemplate GetTemplate(string templateName) => templates[templateName];
    }

    /// <summary>
    /// A monitor pane the host's window binds to; a reported fault shows until cleared.
    /// </summary>
    public class MonitorPaneTemplate : BindableBase, IMonitorPaneTemplate
    {
        private readonly InstrumentDriverBase driver;
        private string header;
        private object embeddedView;
        private string value;
        private string status;
        private string fault;

        public MonitorPaneTemplate(object owner, ITimer refreshTimer, InstrumentDriverBase driver)
        {
            Owner = owner;
            RefreshTimer = refreshTimer;
            this.driver = driver;
        }

        public event EventHandler TemplateClosing;

        public object Owner { get; }

        public ITimer RefreshTimer { get; }

        public string Header
        {
            get => header;
            set => SetProperty(ref header, value);
        }

        public object EmbeddedView
        {
            get => embeddedView;
            set => SetProperty(ref embeddedView, value);
        }

        public string Value
        {
            get => value;
            set => SetProperty(ref this.value, value);
        }

        public string Status
        {
            get => status;
            set => SetProperty(ref status, value);
        }

        public string Fault
        {
            get => fault;
            private set => SetProperty(ref fault, value);
        }

        public bool ValueVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public void ReportMonitorPaneOperationException(Exception exception, string message)
        {
            Fault = $"{message} {exception.Message}";
        }

        /// <summary>
        /// Disconnecting first, since a disconnect clears the fault.
        /// </summary>
        public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message)
        {
            driver.Disconnect();
            ReportMonitorPaneOperationException(exception, message);
        }

        public void ClearFault() => Fault = null;

        /// <summary>
        /// The host closes the pane.
        /// </summary>
        public void Close() => TemplateClosing?.Invoke(this, EventArgs.Empty);
    }
}
