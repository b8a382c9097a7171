// Stand-in for the maker's MCSPlatformCommon library (settings, driver base, data channels,
// communicators and the host's interfaces), with only the members the module calls, written
// from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;
using Prism.Regions;

namespace MCSPlatformCommon
{
    public enum DriverCategory
    {
        Controller,
    }
}

namespace MCSPlatformCommon.Settings
{
    /// <summary>
    /// The settings of one way of talking to an instrument.
    /// </summary>
    public abstract class RealInterfaceSettings
    {
        protected RealInterfaceSettings(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string CommunicationLoggerName { get; set; }

        public bool DisableTerminationSettingsChanges { get; set; }

        public int TimeoutInMilliseconds { get; set; }
    }

    public class SerialSettings : RealInterfaceSettings
    {
        public SerialSettings()
            : base("Serial")
        {
        }

        public string Port { get; set; }

        public int BaudRate { get; set; }

        public bool DisableSerialSettingsChanges { get; set; }

        public int RecoveryTimeInMilliseconds { get; set; }

        public int MaximumQueryStringLength { get; set; }
    }

    public class TcpipSocketSettings : RealInterfaceSettings
    {
        public TcpipSocketSettings()
            : base("TCPIP Socket")
        {
        }

        public int Port { get; set; }
    }

    /// <summary>
    /// The platform's own serial driver over the given serial settings.
    /// </summary>
    public class NativeSerialSettings : RealInterfaceSettings
    {
        public NativeSerialSettings(SerialSettings serialSettings)
            : base("Native Serial")
        {
            SerialSettings = serialSettings;
        }

        public SerialSettings SerialSettings { get; }

        public bool DisableSerialSettingsChanges { get; set; }
    }

    /// <summary>
    /// The platform's own socket driver over the given socket settings.
    /// </summary>
    public class NativeTcpipSocketSettings : RealInterfaceSettings
    {
        public NativeTcpipSocketSettings(TcpipSocketSettings tcpipSocketSettings)
            : base("Native TCPIP Socket")
        {
            TcpipSocketSettings = tcpipSocketSettings;
        }

        public TcpipSocketSettings TcpipSocketSettings { get; }
    }

    /// <summary>
    /// The settings every instrument has; a driver's settings add their own and copy and compare them.
    /// </summary>
    public abstract class DeviceSettings : ModelBase
    {
        public string Name { get; set; }

        public string CommunicationLoggerName { get; set; }

        public string InstrumentSignature { get; set; }

        public bool IsSimulated { get; set; }

        public List<RealInterfaceSettings> SupportedInterfaces { get; } = new List<RealInterfaceSettings>();

        /// <summary>
        /// The name of the supported interface in use.
        /// </summary>
        public string CurrentInterface { get; set; }

        public abstract string HelpTarget { get; }

        public abstract string HelpContext { get; }

        public virtual DeviceSettings Copy()
        {
            var copy = CreateNewSettings();
            copy.Name = Name;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            copy.InstrumentSignature = InstrumentSignature;
            copy.IsSimulated = IsSimulated;
            copy.CurrentInterface = CurrentInterface;
            return copy;
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceSettings other && other.GetType() == GetType() &&
                   Name == other.Name &&
                   CommunicationLoggerName == other.CommunicationLoggerName &&
                   InstrumentSignature == other.InstrumentSignature &&
                   IsSimulated == other.IsSimulated &&
                   CurrentInterface == other.CurrentInterface;
        }

        public override int GetHashCode() => HashCode.Combine(Name, CurrentInterface);

        /// <summary>
        /// Shows the settings tab for <paramref name="deviceSettings"/>.
        /// </summary>
        public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);

        protected abstract DeviceSettings CreateNewSettings();
    }
}

namespace MCSPlatformCommon.Communicators
{
    public interface IScpiCommunicator
    {
        string Query(string command);

        void Write(string command);
    }

    public class InstrumentCommunicationException : Exception
    {
        public InstrumentCommunicationException(string instrumentName, string message)
            : base($"{instrumentName}: {message}")
        {
            InstrumentName = instrumentName;
        }

        public string InstrumentName { get; }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<Drivers.DataChannel> dataChannels);
    }
}

namespace MCSPlatformCommon.Models
{
    /// <summary>
    /// What a driver does at the end of a measurement; the host runs it through <see cref="Execute"/>.
    /// </summary>
    public class InstrumentFinishOperation
    {
        private readonly Action operation;

        public InstrumentFinishOperation(string description, Action operation)
        {
            Description = description;
            this.operation = operation;
        }

        public string Description { get; }

        public bool IsEnabled { get; set; }

        public string InstrumentName { get; set; }

        public void Execute() => operation();
    }
}

namespace MCSPlatformCommon.Interfaces
{
    public interface IUserPreferences
    {
        int PreferredTemperatureDigits { get; }

        TemperatureUnits PreferredTemperatureUnits { get; }
    }

    public interface IMonitorPaneTemplateService
    {
        /// <summary>
        /// Adds a monitor pane for the driver and returns its name.
        /// </summary>
        string AddTemplate(Drivers.InstrumentDriverBase driver);

        IMonitorPaneTemplate GetTemplate(string templateName);
    }

    /// <summary>
    /// One driver's monitor pane: a header, a headline value and status, and the driver's own view.
    /// </summary>
    public interface IMonitorPaneTemplate
    {
        object Owner { get; }

        string Header { get; set; }

        object EmbeddedView { get; set; }

        string Value { get; set; }

        string Status { get; set; }

        bool ValueVisible { get; set; }

        bool StatusVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        ITimer RefreshTimer { get; }

        event EventHandler TemplateClosing;

        void ReportMonitorPaneOperationException(Exception exception, string message);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string message);

        void ClearFault();
    }

    public interface IUtilityTemplateService
    {
    }

    public interface IGlobalExecutionService
    {
    }
}

namespace MCSPlatformCommon.Drivers
{
    /// <summary>
    /// A value an instrument publishes at a period; PropertyChanged "Value" tells of each new one.
    /// </summary>
    public class DataChannel : INotifyPropertyChanged
    {
        public DataChannel(string instrumentName, string name, string description, DataType dataType, int periodInMilliseconds)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsDefault { get; set; }

        public object Value { get; private set; }

        public void UpdateCurrentValue(object value)
        {
            Value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public class DriverInfo
    {
        public DriverInfo(string driverName, Func<DeviceSettings, InstrumentDriverBase> factory)
        {
            DriverName = driverName;
            Factory = factory;
        }

        public string DriverName { get; }

        /// <summary>
        /// Null until the module that registered the driver sets it.
        /// </summary>
        public DriverCategory? DriverCategory { get; set; }

        /// <summary>
        /// Creates a driver for the given settings.
        /// </summary>
        public Func<DeviceSettings, InstrumentDriverBase> Factory { get; }
    }

    public interface IDriverRegistry
    {
        IEnumerable<DriverInfo> Drivers { get; }

        void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory);
    }

    /// <summary>
    /// The base of every instrument driver: its settings, its connection and its SCPI traffic.
    /// </summary>
    public abstract class InstrumentDriverBase
    {
        private readonly Dictionary<int, Action> disconnectCallbacks = new Dictionary<int, Action>();
        private int lastDisconnectCallbackKey;
        private bool connected;

        protected InstrumentDriverBase(IScpiCommunicator communicator)
        {
            Communicator = communicator;
        }

        public event EventHandler ConnectionComplete;

        public abstract string DriverName { get; }

        public abstract string FriendlyName { get; }

        public abstract string License { get; }

        public string Description { get; protected set; }

        public string Version { get; protected set; }

        public DeviceSettings Settings { get; set; }

        /// <summary>
        /// The instrument's name, from its settings.
        /// </summary>
        public string Name => Settings?.Name;

        public bool IsSimulated => Settings?.IsSimulated == true;

        public IScpiCommunicator Communicator { get; }

        public Dictionary<string, DataChannel> DataChannels { get; } = new Dictionary<string, DataChannel>();

        /// <summary>
        /// Turning false runs every registered disconnect callback.
        /// </summary>
        public virtual bool Connected
        {
            get => connected;
            set
            {
                var wasConnected = connected;
                connected = value;
                if (wasConnected && !value)
                {
                    foreach (var callback in disconnectCallbacks.Values.ToList())
                    {
                        callback();
                    }
                }
            }
        }

        public void ThrowIfNotConnected()
        {
            if (!Connected)
            {
                throw new InvalidOperationException($"{FriendlyName} \"{Name}\" is not connected.");
            }
        }

        public string Query(string command) => Communicator.Query(command);

        public T Query<T>(string command) => (T)Convert.ChangeType(Query(command), typeof(T), CultureInfo.InvariantCulture);

        public void Write(string command) => Communicator.Write(command);

        /// <summary>
        /// Returns the key that unregisters the callback.
        /// </summary>
        public int RegisterDisconnectCallback(Action callback)
        {
            disconnectCallbacks.Add(++lastDisconnectCallbackKey, callback);
            return lastDisconnectCallbackKey;
        }

        public void UnRegisterDisconnectCallback(int key) => disconnectCallbacks.Remove(key);

        public virtual void Disconnect() => Connected = false;

        public abstract void Initialize();

        public abstract DeviceSettings GetDefaultSettings();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        public abstract InstrumentFinishOperation GetFinishOperation();

        protected void OnConnectedComplete() => ConnectionComplete?.Invoke(this, EventArgs.Empty);
    }
}
