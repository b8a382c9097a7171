/*
 * Drives a temperature controller over SCPI text commands, or through a simulator when the driver
 * is simulated, and publishes its readings to data channels. A refresh timer fires every 333 ms.
 * Each tick runs RefreshStatus to fill the data channels from the instrument or simulator, then
 * moves the driver's own control state from Ramping to Settling to Settled or Off by comparing the
 * latest temperature with the latest setpoint. Go-to-temperature calls set the state to Ramping
 * and send the command. The blocking variants then poll that state on a worker task until it
 * leaves Ramping and Settling. The data channels are created only in AddToMonitorPane, and the
 * timer is started only when Connected becomes true, so the refresh and settle logic depend on
 * both having happened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using ITimer = PrisaDex.MLInfrastructure.Interfaces.ITimer;

namespace PrisaDex
{
    /// <summary>
    /// Driver for a Zennelor mk2000B series temperature controller.
    /// </summary>
    [Scriptable]
    public sealed class ZennelorMk2000BDriver : InstrumentDriverBase, ITemperatureController
    {
        public const string HelpTarget = "ZennelorMK2000BDriverModule";

        /// <summary>
        /// Public sensor names accepted by GetTemperature. PV is also returned as
        /// DefaultTemperatureControl, so the single control and the default sensor share that name.
        /// </summary>
        public const string PrimaryTemperatureSensor = "PV";
        public const string MonitorTemperatureSensor = "MT";
        public const string ProtectionTemperatureSensor = "PT";
        /// <summary>
        /// Period used by the refresh timer, the data channels and the polling delay in
        /// DoGoToTemperature. Settle timing converts tick counts to seconds with it, so changing it
        /// changes how many ticks a given settle time takes.
        /// </summary>
        public const int RefreshTimeInMs = 333;

        /// <summary>
        /// Each name serves both as the DataChannels key and as the channel name in
        /// InstantiateDataChannels.
        /// </summary>
        public const string TemperatureDataChannelName = "Primary Temperature";
        public const string MonitorTemperatureDataChannelName = "Monitor Temperature";
        public const string HeaterPowerDataChannelName = "Heater %";
        public const string SetPointDataChannelName = "Setpoint temperature";
        public const string ControlStateDataChannelName = "Control state";
        public const string TemperatureStatusDataChannelName = "Temperature status";

        private readonly ITimer refreshTimer;
        private readonly Func<ZennelorMk2000BSettings> settingsFactory;
        private readonly Func<ZennelorMk2000BSettings, ZennelorMk2000BSimulator> simulatorFactory;
        private readonly IDataFeedEngine dataFeedEngine;
        private readonly ILoggerFacade platformLogger;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Created lazily by the Simulator property from the settings current at first access.
        /// </summary>
        private ZennelorMk2000BSimulator simulator;
        /// <summary>
        /// Set for the length of a tick, so an overlapping tick returns at once instead of running
        /// a second refresh.
        /// </summary>
        private bool inTimerTick;
        /// <summary>
        /// Number of settling ticks counted so far. Multiplied by RefreshTimeInMs, it gives the
        /// elapsed settle time that is compared with SettleTimeoutInSeconds.
        /// </summary>
        private int settleTimeoutIterationCount;
        /// <summary>
        /// Number of consecutive in-band settling ticks. It is reset to zero whenever a tick finds
        /// the temperature outside the settle band.
        /// </summary>
        private int minimumAssertionTimeIterationCount;
        /// <summary>
        /// State tracked by the driver rather than read from the instrument. Go-to calls set
        /// Ramping, timer ticks move it to Settling, Settled or Off, and connecting or
        /// disconnecting sets ControllerOff.
        /// </summary>
        private TemperatureControlState controlState;

        // For cancelling long-running tasks
        private CancellationTokenSource cancellationTokenSource = null;

        /// <summary>
        /// Configures the refresh timer and subscribes to its Tick without starting it, so polling
        /// begins only when Connected is set to true. TemperatureSensors lists all three sensor
        /// names, while TemperatureControls holds only the default control name.
        /// </summary>
        public ZennelorMk2000BDriver(
            IScpiCommunicator communicator,
            ITimer refreshTimer,
            Func<ZennelorMk2000BSettings> settingsFactory,
            Func<ZennelorMk2000BSettings, ZennelorMk2000BSimulator> simulatorFactory,
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger,
            IUserPreferences userPreferences)
            : base(communicator)
        {
            this.refreshTimer = refreshTimer;
            this.refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshTimeInMs);
            this.refreshTimer.Tick += this.RefreshTimer_Tick;
            this.settingsFactory = settingsFactory;
            this.simulatorFactory = simulatorFactory;
            this.dataFeedEngine = dataFeedEngine;
            this.platformLogger = platformLogger;
            this.DriverName = "Zennelor";
            this.Description = @"Zennelor mk2000B series temperature controller";
            // The null-conditional leaves Version null when the assembly carries no version.
            this.Version = GetType().Assembly.GetName().Version?.ToString();
            this.TemperatureControls = new List<string> { DefaultTemperatureControl };
            this.TemperatureSensors = new List<string> { PrimaryTemperatureSensor, MonitorTemperatureSensor, ProtectionTemperatureSensor };
            this.userPreferences = userPreferences;
        }

        public override string DriverName { get; }

        public override string FriendlyName
        {
            get { return @"Zennelor mk2000B"; }
        }

        public override string License
        {
            get { return "zennelor"; }
        }

        /// <summary>
        /// A direct cast of the base Settings, so the assigned settings object must be a
        /// ZennelorMk2000BSettings.
        /// </summary>
        public ZennelorMk2000BSettings ZennelorSettings
        {
            get { return (ZennelorMk2000BSettings)Settings; }
        }

        /// <summary>
        /// Gets the temperature data channel where data events have been published.
        /// </summary>
        public DataChannel PrimaryTemperatureDataChannel { get; private set; }

        /// <summary>
        /// Gets the monitor temperature data channel where data events have been published.
        /// </summary>
        public DataChannel MonitorTemperatureDataChannel { get; private set; }

        /// <summary>
        /// Gets the heater power percentage data channel where data events have been published.
        /// </summary>
        public DataChannel HeaterPowerDataChannel { get; private set; }
        
        /// <summary>
        /// Gets the sepoint data channel where data events have been published.
        /// </summary>
        public DataChannel SetPointDataChannel { get; private set; }

        /// <summary>
        /// Gets the state (MachineState) data channel where data events have been published (driverName -> friendlyName).
        /// </summary>
        public DataChannel StateDataChannel { get; private set; }

        /// <summary>
        /// Gets the state (heater/ramp state) data channel where data events have been published (driverName -> friendlyName).
        /// </summary>
        public DataChannel TemperatureStatusDataChannel { get; private set; }

        public override bool Connected
        {
            get
            {
                return base.Connected;
            }

            set
            {
                // Assigning the current value again does nothing, so the timer is not restarted
                // and the settle values are not copied again.
                if (base.Connected == value)
                {
                    return;
                }

                // The simulator follows the requested value before the base state changes. Reading
                // Simulator here creates it from the current settings if it does not exist yet.
                if (IsSimulated)
                {
                    Simulator.Connected = value;
                }

                if (value)
                {
                    // Set up settle
                    this.SettleBandInDegrees = ZennelorSettings.SettleBandInDegrees;
                    this.MinimumAssertionTimeInSeconds = ZennelorSettings.MinimumAssertionTimeInSeconds;
                    this.SettleTimeoutInSeconds = ZennelorSettings.SettleTimeoutInSeconds;

                    // The base flag is set before the timer starts because the refresh path checks
                    // Connected. The state starts at ControllerOff and stays there until a go-to
                    // call sets Ramping.
                    base.Connected = true;
                    this.controlState = TemperatureControlState.ControllerOff;
                    Log("Connected", Category.Info);
                    this.ApplySettings();
                    this.refreshTimer.Start();
                    this.OnConnectedComplete();
                }
                else
                {
                    // A failed refresh tick disconnects too, so the timer stops here as well.
                    this.refreshTimer.Stop();
                    base.Connected = false;
                    this.controlState = TemperatureControlState.ControllerOff;
                }
            }
        }

        [Scriptable]
        public double SettleBandInDegrees { get; private set; }

        [Scriptable]
        public double MinimumAssertionTimeInSeconds { get; private set; }

        [Scriptable]
        public double SettleTimeoutInSeconds { get; private set; }

        /// <summary>
        /// Each read sends a fresh query for the PV sensor, or reads the simulator, rather than
        /// using the last refreshed value.
        /// </summary>
        [Scriptable]
        public Temperature Temperature
        {
            get { return GetTemperature(DefaultTemperatureSensor); }
        }

        [Scriptable]
        public Temperature MaxTemperature
        {
            get { return GetMaxTemperature(DefaultTemperatureControl); }
        }

        [Scriptable]
        public Temperature SetPointTemperature
        {
            get { return GetSetPointTemperature(DefaultTemperatureControl); }
        }

        /// <summary>
        /// Gets or sets heater power percentage output.  This must be a number between 0.0 and 1.0.
        /// </summary>
        [Scriptable]
        public double HeaterPower
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.HeaterPower;
                }

                // The POWer? reply is parsed as a number by Query<double>.
                return Query<double>("TEMPerature:POWer?");
            }

            set
            {
                ThrowIfNotConnected();

                // Values outside -1.0 to 1.0 are rejected before anything reaches the simulator or
                // the instrument. For example, 1.5 throws, while 0.25 and -0.5 pass through.
                if (value > 1.0 || value < -1.0)
                {
                    throw new InvalidOperationException("Heater power must be in the range of -1.0 to 1.0.");
                }

                if (IsSimulated)
                {
                    Simulator.HeaterPower = value;
                    return;
                }

                // Invariant formatting writes 0.25 as "TEMPerature:RPP 0.25" on every locale,
                // rather than with a decimal comma.
                Write(FormattableString.Invariant($"TEMPerature:RPP {value}"));
            }
        }

        [Scriptable]
        public bool IsTemperatureRamping
        {
            get { return GetIsTemperatureRamping(DefaultTemperatureControl); }
        }

        [Scriptable]
        public TemperatureControlState ControlState
        {
            get { return GetControlState(DefaultTemperatureControl); }
        }

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureSensors { get; }

        [Scriptable]
        public string DefaultTemperatureSensor => PrimaryTemperatureSensor;

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureControls { get; }

        /// <summary>
        /// The single control shares the primary sensor's name, PV.
        /// </summary>
        [Scriptable]
        public string DefaultTemperatureControl => PrimaryTemperatureSensor;

        /// <summary>
        /// Gets the temperature status.
        /// </summary>
        [Scriptable]
        public ZennelorTemperatureStatus TemperatureStatus
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.TemperatureStatus;
                }

                // FromScpi converts the reply string to the status enum.
                return Query("TEMPerature:STATus?").FromScpi<ZennelorTemperatureStatus>();
            }
        }

        /// <summary>
        /// Gets the temperature status.
        /// </summary>
        public ZennelorTemperatureStatus LastTemperatureStatus { get; private set; }

        /// <summary>
        /// Gets the channel temperature.
        /// </summary>
        public Temperature LastTemperature
        {
            get
            {
                // Reads the value last published by RefreshStatus instead of querying. It
                // therefore needs the channels created by AddToMonitorPane and is only as recent
                // as the last tick.
                return (Temperature)PrimaryTemperatureDataChannel.Value;
            }
        }

        /// <summary>
        /// Setpoint as of the last refresh, read from the setpoint data channel. The settle log
        /// messages use it.
        /// </summary>
        public Temperature LastSetpoint => (Temperature)SetPointDataChannel.Value;

        /// <summary>
        /// Gets the latest error code.
        /// </summary>
        [Scriptable]
        public ZennelorError ErrorCode
        {
            get
            {
                ThrowIfNotConnected();

                if (IsSimulated)
                {
                    return Simulator.ErrorCode;
                }

                // Calls Communicator.Query directly rather than the driver's Query wrapper.
                return Communicator.Query("TEMPerature:ERRor?").FromScpi<ZennelorError>();
            }
        }

        /// <summary>
        /// Gets the simulator.
        /// </summary>
        private ZennelorMk2000BSimulator Simulator
        {
            get
            {
                // Built on first access from the settings current at that moment. Later changes to
                // the settings do not rebuild it.
                if (this.simulator == null)
                {
                    this.simulator = this.simulatorFactory(this.ZennelorSettings);
                }

                return this.simulator;
            }
        }

        /// <inheritdoc />
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <inheritdoc />
        public override void CancelLongRunningProcesses()
        {
            // Cancels the token of the most recent DoGoToTemperature wait, which ends its polling
            // delays with an OperationCanceledException.
            this.cancellationTokenSource.SafeCancel();
        }

        /// <inheritdoc />
        public override DeviceSettings GetDefaultSettings()
        {
            // Returns whatever the injected factory produces.
            return this.settingsFactory.Invoke();
        }

        /// <inheritdoc />
        public string GetTemperatureSensorFriendlyName(string inputChannel)
        {
            // Returns an empty string for every channel name.
            return string.Empty;
        }

        [Scriptable]
        public double GetTemperatureInSensorUnits(string sensorName)
        {
            // Every call throws. Readings are available only as Temperature values through
            // GetTemperature.
            throw new NotSupportedException("Sensor units are not supported by this driver.");
        }

        [Scriptable]
        public Temperature GetTemperature(string sensorName)
        {
            ThrowIfNotConnected();

            this.ThrowIfSensorNameNotValid(sensorName);

            if (IsSimulated)
            {
                // The simulator exposes one property for each sensor.
                switch (sensorName)
                {
                    case PrimaryTemperatureSensor:
                        return this.Simulator.Temperature;
                    case MonitorTemperatureSensor:
                        return this.Simulator.MonitorTemperature;
                    case ProtectionTemperatureSensor:
                        return this.Simulator.ProtectionTemperature;
                    default:
                        throw new NotImplementedException("Missing enum value");
                }
            }

            string zennelorSensorName;
            // Maps the public sensor names to the single letters of the instrument query: PV
            // becomes C, MT becomes M and PT becomes P. A PV read therefore sends
            // "TEMPerature:CTEMperature?".
            switch (sensorName)
            {
                case PrimaryTemperatureSensor:
                    zennelorSensorName = "C";
                    break;
                case MonitorTemperatureSensor:
                    zennelorSensorName = "M";
                    break;
                case ProtectionTemperatureSensor:
                    zennelorSensorName = "P";
                    break;
                default:
                    throw new NotImplementedException("Missing enum value");
            }

            string response = Query($"TEMPerature:{zennelorSensorName}TEMperature?");

            // Only the first comma-separated field of the reply is parsed, and it is taken as
            // Celsius.
            return ResolveTemperature(response);
        }

        [Scriptable]
        public Temperature GetMaxTemperature(string controlName)
        {
            ThrowIfNotConnected();

            if (IsSimulated)
            {
                // The simulated maximum is a fixed 400 °C. controlName is not used on either path.
                return Temperature.Celsius(400);
            }

            var response = Query("TEMPerature:RANGe?");

            // Takes the second comma-separated field of the RANGe? reply: for a reply "a,b", the
            // value b is parsed as Celsius.
            return ResolveTemperature(response, 1);
        }

        [Scriptable]
        public Temperature GetSetPointTemperature(string controlName)
        {
            ThrowIfNotConnected();
            if (this.IsSimulated)
            {
                return this.simulator.SetPoint;
            }
            // The SPOint? reply is read as a number and taken as Celsius.
            return Temperature.Celsius(Query<double>("TEMPerature:SPOint?"));
        }

        [Scriptable]
        public bool GetIsTemperatureRamping(string controlName)
        {
            ThrowIfNotConnected();
            // Derived from the driver's tracked state, not from the instrument. It is true while
            // Ramping or Settling, so it stays true until a timer tick marks the settle Settled or
            // Off.
            return this.ControlState == TemperatureControlState.Ramping || this.ControlState == TemperatureControlState.Settling;
        }

        [Scriptable]
        public TemperatureControlState GetControlState(string controlName)
        {
            ThrowIfNotConnected();
            // Returns the cached state without sending any query.
            return this.controlState;
        }

        [Scriptable]
        public string GetAssociatedSensorName(string controlName)
        {
            this.ThrowIfControlNameNotValid(controlName);
            // After the control name check, the answer is always the primary sensor.
            return DefaultTemperatureSensor;
        }

        [Scriptable]
        public void StartGoToTemperature(Temperature temperature)
        {
            ThrowIfNotConnected();
            // The state becomes Ramping and the counters restart before the command is sent. The
            // next timer tick then starts comparing readings with the setpoint.
            SetRampingState();
            if (this.IsSimulated)
            {
                this.Simulator.StartGoToTemperature(temperature);
                return;
            }

            // HOLD takes the target in Celsius, converted from whatever unit the caller passed.
            // Invariant formatting keeps the decimal point, so 25.5 °C is sent as
            // "TEMPerature:HOLD 25.5".
            Write(FormattableString.Invariant($"TEMPerature:HOLD {temperature.ConvertTo(TemperatureUnits.Celsius).Value}"));
            SetRampingState();
        }

        [Scriptable]
        public void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            ThrowIfNotConnected();
            SetRampingState();
            if (this.IsSimulated)
            {
                this.Simulator.StartGoToTemperature(temperature, rampRateInDegreesPerMinute);
                return;
            }

            // The RAMP command takes the target in Celsius and the rate in degrees per minute,
            // separated by a comma, so the numbers are written with a decimal point on every locale.
            Write(FormattableString.Invariant($"TEMPerature:RAMP {temperature.ConvertTo(TemperatureUnits.Celsius).Value},{rampRateInDegreesPerMinute}"));
        }

        /// <summary>
        /// Starts ramping the output temperature without waiting for the settle to complete.
        /// </summary>
        /// <param name="controlName">Unused.</param>
        /// <param name="temperature">The destination temperature.</param>
        [Scriptable]
        public void StartGoToTemperature(string controlName, Temperature temperature)
        {
            this.StartGoToTemperature(temperature);
        }

        /// <summary>
        /// Starts ramping the output temperature without waiting for the settle to complete.
        /// </summary>
        /// <param name="controlName">Unused.</param>
        /// <param name="temperature">The destination temperature.</param>
        /// <param name="rampRateInDegreesPerMinute">The ramp speed in degrees per minute.</param>
        [Scriptable]
        public void StartGoToTemperature(string controlName, Temperature temperature, double rampRateInDegreesPerMinute)
        {
            this.StartGoToTemperature(temperature, rampRateInDegreesPerMinute);
        }

        /// <summary>
        /// Ramps the output temperature and waits for the settle to complete.
        /// </summary>
        /// <param name="temperature">The desired final temperature.</param>
        [Scriptable]
        public void GoToTemperature(Temperature temperature)
        {
            this.DoGoToTemperature(temperature, null);
        }

        /// <summary>
        /// Ramps the output temperature and waits for the settle to complete.
        /// </summary>
        /// <param name="controlName">Unused.</param>
        /// <param name="temperature">The desired final temperature.</param>
        [Scriptable]
        public void GoToTemperature(string controlName, Temperature temperature)
        {
            this.DoGoToTemperature(temperature, null);
        }

        /// <summary>
        /// Ramps the output temperature and waits for the settle to complete.
        /// </summary>
        /// <param name="temperature">The desired final temperature.</param>
        /// <param name="rampRateInDegreesPerMinute">The ramp speed in degrees per minute.</param>
        [Scriptable]
        public void GoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            this.DoGoToTemperature(temperature, rampRateInDegreesPerMinute);
        }

        /// <summary>
        /// Stops the temperature ramp. Does not turn off or undo any temperature ramp settings.
        /// </summary>
        [Scriptable]
        public void StopTemperatureControl()
        {
            ThrowIfNotConnected();
            if (this.IsSimulated)
            {
                this.Simulator.StopTemperatureControl();
                return;
            }
            // Only sends the stop command. The tracked control state is not changed here.
            Write("TEMPerature:STOP");
        }

        public void RefreshStatus()
        {
            ThrowIfNotConnected();

            if (!this.Connected)
            {
                return;
            }

            // Simulated refreshes read the simulator instead of the instrument.
            if (IsSimulated)
            {
                this.DoSimulatedRefresh();
                return;
            }

            // Splits on both colons and commas, so the indices count fields across both
            // separators: "A:B,C" gives [A, B, C]. At least nine fields are required because field
            // 8 is read.
            var result = this.Query("TEMPerature:RTINformation?").Split(new[] { ':', ',' });
            if (result.Length < 9)
            {
                throw new InstrumentCommunicationException(this.Name, "Invalid number of responses from TEMPerature:RTINformation?");
            }

            // Fields 2 and 3 are the primary and monitor temperatures, field 7 is the heater power
            // and field 8 is the status. Each field has no comma left after the split, so
            // ResolveTemperature parses it whole.
            this.LastTemperatureStatus = result[8].FromScpi<ZennelorTemperatureStatus>();
            this.PrimaryTemperatureDataChannel.UpdateCurrentValue(this.ResolveTemperature(result[2]));
            this.MonitorTemperatureDataChannel.UpdateCurrentValue(this.ResolveTemperature(result[3]));
            // Parsed with the invariant culture. A non-numeric field throws, which the timer tick
            // treats as a failure and disconnects.
            var heaterPower = (double)Convert.ChangeType(result[7], typeof(double), CultureInfo.InvariantCulture);
            this.HeaterPowerDataChannel.UpdateCurrentValue(heaterPower);
            // The control state comes from the driver's cache. TemperatureStatus and
            // SetPointTemperature each send their own query, so a real refresh sends three queries
            // in all.
            this.StateDataChannel.UpdateCurrentValue(this.ControlState);
            this.TemperatureStatusDataChannel.UpdateCurrentValue(this.TemperatureStatus);
            this.SetPointDataChannel.UpdateCurrentValue(this.SetPointTemperature);
        }

        /// <summary>
        /// Mirrors RefreshStatus from the simulator. HeaterPower and SetPointTemperature also read
        /// the simulator here because IsSimulated is set.
        /// </summary>
        private void DoSimulatedRefresh()
        {
            this.PrimaryTemperatureDataChannel.UpdateCurrentValue(this.Simulator.Temperature);
            this.MonitorTemperatureDataChannel.UpdateCurrentValue(this.Simulator.MonitorTemperature);
            this.HeaterPowerDataChannel.UpdateCurrentValue(this.HeaterPower);
            this.StateDataChannel.UpdateCurrentValue(this.ControlState);
            this.SetPointDataChannel.UpdateCurrentValue(this.SetPointTemperature);
            this.TemperatureStatusDataChannel.UpdateCurrentValue(this.Simulator.TemperatureStatus);
            // Unlike the real path, the status is stored after the channels are updated. Both
            // happen before the tick's state updates read it.
            this.LastTemperatureStatus = this.Simulator.TemperatureStatus;
        }

        /// <inheritdoc />
        public override void Initialize()
        {
        }

        /// <inheritdoc />
        public override void Disconnect()
        {
            // The timer is stopped first, so polling ends before the base class handles the
            // disconnect.
            this.refreshTimer.Stop();
            base.Disconnect();
        }

        /// <inheritdoc />
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            // Data channels are created here and nowhere else, before the view model receives the
            // driver. The refresh, the settle checks and the Last properties all read these
            // channels.
            var templateName = templateService.AddTemplate(this);
            var template = templateService.GetTemplate(templateName);
            this.InstantiateDataChannels();
            var view = new ZennelorMk2000BMonitor(new ZennelorMk2000BMonitorViewModel(this, template, this.userPreferences));
            template.Header = $"Zennelor mK2000B Temperature Controller (\"{this.Name}\")";
            template.EmbeddedView = view;
            template.ValueVisible = true;
            template.StatusVisible = true;
            template.Status = "--";
            template.Value = "--";
            template.ConnectionSwitchEnabled = true;
        }

        public override InstrumentFinishOperation GetFinishOperation()
        {
            // The finish operation is always enabled. Its description is computed once here, from
            // the settings at this moment, while DoFinishOperations reads the settings again when
            // it runs.
            return new InstrumentFinishOperation(this.GetFinishOperationDescription(), this.DoFinishOperations)
            {
                IsEnabled = true,
                InstrumentName = this.Name
            };
        }

        /// <summary>
        /// With both flags set, the text reads "Go to temperature &lt;target&gt;, Turn off heaters
        /// at finish". With only the heater flag, no leading comma appears. With neither flag, it
        /// falls back to "No changes to instrument".
        /// </summary>
        private string GetFinishOperationDescription()
        {
            var description = string.Empty;
            if (this.ZennelorSettings.ApplyGoToTemperatureAtFinish)
            {
                // The target is shown converted to the user's preferred temperature unit.
                description += $"Go to temperature {this.ZennelorSettings.TargetTemperatureAtFinish.ConvertTo(this.userPreferences.PreferredTemperatureUnits)}";
            }

            if (this.ZennelorSettings.TurnOffHeatersAtFinish)
            {
                if (!string.IsNullOrEmpty(description))
                {
                    description += ", ";
                }

                description += "Turn off heaters at finish";
            }

            if (string.IsNullOrEmpty(description))
            {
                description = "No changes to instrument";
            }

            return description;
        }

        /// <summary>
        /// Runs the finish actions in the order the description gives them: go to the target and
        /// wait for the settle, then turn off the heaters.
        /// </summary>
        private void DoFinishOperations()
        {
            if (this.ZennelorSettings.ApplyGoToTemperatureAtFinish)
            {
                // Blocks until the settle ends. An exception from it propagates, and the heater
                // step below is not reached.
                this.GoToTemperature(this.ZennelorSettings.TargetTemperatureAtFinish);
            }

            if (this.ZennelorSettings.TurnOffHeatersAtFinish)
            {
                this.StopTemperatureControl();
            }
        }

        /// <summary>
        /// Copies the settle parameters from the settings into the driver's scriptable properties.
        /// The Connected setter copies the same three values just before calling it.
        /// </summary>
        private void ApplySettings()
        {
            this.SettleBandInDegrees = ZennelorSettings.SettleBandInDegrees;
            this.MinimumAssertionTimeInSeconds = ZennelorSettings.MinimumAssertionTimeInSeconds;
            this.SettleTimeoutInSeconds = ZennelorSettings.SettleTimeoutInSeconds;
        }

        private void InstantiateDataChannels()
        {
            // The primary temperature channel is marked as the default channel.
            PrimaryTemperatureDataChannel = new DataChannel(Name, TemperatureDataChannelName, "Primary temperature sensor", DataType.Float64, RefreshTimeInMs);
            PrimaryTemperatureDataChannel.IsDefault = true;
            DataChannels.Add(TemperatureDataChannelName, PrimaryTemperatureDataChannel);

            MonitorTemperatureDataChannel = new DataChannel(Name, MonitorTemperatureDataChannelName, "Monitor temperature sensor", DataType.Float64, RefreshTimeInMs);
            DataChannels.Add(MonitorTemperatureDataChannelName, MonitorTemperatureDataChannel);

            HeaterPowerDataChannel = new DataChannel(Name, HeaterPowerDataChannelName, "Heater power percentage", DataType.Float32, RefreshTimeInMs);
            DataChannels.Add(HeaterPowerDataChannelName, HeaterPowerDataChannel);

            this.SetPointDataChannel = new DataChannel(Name, SetPointDataChannelName, SetPointDataChannelName, DataType.Float64, RefreshTimeInMs);
            DataChannels.Add(SetPointDataChannelName, SetPointDataChannel);

            StateDataChannel = new DataChannel(Name, ControlStateDataChannelName, "Control state, 0 = Unknown, 1 = Off, 3 = Ramping, 6 = Settling, 7 = Settled.", DataType.Int32, RefreshTimeInMs);
            DataChannels.Add(ControlStateDataChannelName, StateDataChannel);

            TemperatureStatusDataChannel = new DataChannel(Name, TemperatureStatusDataChannelName, TemperatureStatusDataChannelName, DataType.Int32, RefreshTimeInMs);
            DataChannels.Add(TemperatureStatusDataChannelName, TemperatureStatusDataChannel);

            // Registers with the feed engine every channel in DataChannels, including any entries
            // already in the collection.
            this.dataFeedEngine.AddRange(DataChannels.Values);
        }

        private void DoGoToTemperature(Temperature temperature, double? rampRateInDegreesPerMinute)
        {
            // A missing temperature, or a stored status other than unset, HoldRun or RampRun,
            // stops the call before any state changes.
            this.ThrowIfNotConnected();
            this.ThrowIfCalibrating();
            if (temperature?.Value == null)
            {
                throw new InvalidOperationException("Cannot ramp to a null temperature");
            }

            // Any earlier wait is cancelled and its token source replaced, so only the newest call
            // can be cancelled through CancelLongRunningProcesses.
            this.cancellationTokenSource.SafeCancel();
            this.cancellationTokenSource?.Dispose();
            this.cancellationTokenSource = new CancellationTokenSource();
            var token = this.cancellationTokenSource.Token;

            // The command and the polling run on a worker task. The state changes it waits for are
            // made by timer ticks, not by this task.
            var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (rampRateInDegreesPerMinute.HasValue)
                {
                    this.StartGoToTemperature(
                        temperature,
                        rampRateInDegreesPerMinute.Value);
                }
                else
                {
                    this.StartGoToTemperature(temperature);
                }

                // Polls every RefreshTimeInMs until a tick moves the state out of Ramping. A
                // cancelled token ends the delay with an OperationCanceledException.
                while (this.ControlState == TemperatureControlState.Ramping)
                {
                    this.Log("==>Waiting for setpoint ramp", Category.Debug);
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(RefreshTimeInMs), token).Wait(token);
                }

                this.Log("==>Setpoint ramp task done", Category.Debug);

                // This polls while the state is Ramping or Settling. A settle abandoned when the
                // controller stops (state Off) ends the wait as a failure.
                while (this.IsTemperatureRamping)
                {
                    this.Log("==>Waiting to get to and settle at setpoint", Category.Debug);
                    System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(RefreshTimeInMs), token).Wait(token);
                }

                // Off, or any state other than Settled, after the loop means the settle did not
                // succeed. A settle timeout also ends in Settled, so this check passes in that
                // case too.
                if (this.ControlState != TemperatureControlState.Settled)
                {
                    throw new InvalidOperationException($"The temperature did not settle: the control state is {this.ControlState}.");
                }

                this.Log("==>At setpoint", Category.Debug);
            }, token);

            try
            {
                // A cancelled token makes this wait throw an OperationCanceledException, which is
                // not caught here, so the completion log below is skipped.
                task.Wait(token);
            }
            catch (AggregateException)
            {
                // A faulted task is rethrown below.
            }

            Log("GoToTemperature complete", Category.Info);
            // A faulted task reaches here after its AggregateException has been caught. The first
            // inner exception, such as the did-not-settle error, is rethrown to the caller.
            if (task.Exception != null)
            {
                throw task.Exception.InnerExceptions.First();
            }
        }

        private void ThrowIfCalibrating()
        {
            // The default status means no refresh has stored one yet and is allowed, as are
            // HoldRun and RampRun. Any other status throws with its description.
            if (this.LastTemperatureStatus != default(ZennelorTemperatureStatus) &&
                this.LastTemperatureStatus != ZennelorTemperatureStatus.HoldRun &&
                this.LastTemperatureStatus != ZennelorTemperatureStatus.RampRun)
            {
                throw new InvalidOperationException(
                    $"Cannot ramp to a temperature when the controller is in \"{this.LastTemperatureStatus.GetDescription()}\"");
            }
        }

        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Skips a tick that overlaps one still running, or that arrives after the timer was
            // stopped.
            if (this.inTimerTick || !this.refreshTimer.IsEnabled)
            {
                return;
            }

            try
            {
                this.inTimerTick = true;

                this.RefreshStatus();

                // The Settling check runs after the ramp update, so a tick that moves the state
                // from Ramping to Settling also runs the first settle step at once.
                if (this.ControlState == TemperatureControlState.Ramping)
                {
                    this.UpdateTemperatureRampStatus();
                }

                if (this.ControlState == TemperatureControlState.Settling)
                {
                    this.UpdateSettleStatus();
                }
            }
            catch (Exception exception)
            {
                // Any failure is logged and disconnects the driver through the Connected setter,
                // which stops the timer and resets the state to ControllerOff.
                this.platformLogger.Log(exception.ToString(), Category.Exception);
                this.Connected = false;
            }
            finally
            {
                // Cleared in finally, so a failed tick does not block later ticks.
                this.inTimerTick = false;
            }
        }

        private void UpdateSettleStatus()
        {
            // If the instrument status has left HoldRun and RampRun, the settle is abandoned and
            // the state becomes Off. A waiting DoGoToTemperature then throws.
            if (this.LastTemperatureStatus != ZennelorTemperatureStatus.HoldRun &&
                this.LastTemperatureStatus != ZennelorTemperatureStatus.RampRun &&
                this.ControlState != TemperatureControlState.Off)
            {
                this.EndTemperatureControl();
                return;
            }

            // The timer calls this only while Settling, so this return guards other callers.
            if (this.ControlState != TemperatureControlState.Settling)
            {
                return;
            }

            var output = this.LastTemperature;
            this.Log("Settle iteration: " + this.settleTimeoutIterationCount, Category.Debug);

            if (output.Value == null)
            {
                throw new InvalidOperationException("Invalid temperature value.");
            }

            // Elapsed time is the count before the increment times 333 ms. With a 10 s timeout,
            // count 30 gives 9.99 s and the settle continues; count 31 gives 10.323 s and ends it
            // on the 32nd settling tick, still marking the state Settled.
            if (RefreshTimeInMs * this.settleTimeoutIterationCount++ / 1000d > this.SettleTimeoutInSeconds)
            {
                this.Log($"Settle timeout (temperature = {output}).", Category.Debug);
                this.StopTemperatureRamp();
                return;
            }

            var setPoint = this.LastSetpoint;

            // Leaving the band restarts the assertion count but not the timeout count, so the
            // timeout keeps running.
            if (!this.IsInSettleBand(output))
            {
                this.Log(
                    $"Temperature out of settle band (temperature = {output}, settle setpoint = {setPoint}, settle band = {SettleBandInDegrees} " +
                    $"degrees). Reset minimum assertion time.",
                    Category.Debug);
                this.minimumAssertionTimeIterationCount = 0;
                return;
            }

            // With a 2 s minimum assertion time, counts 0 to 6 give 0 to 1.998 s, none of them
            // past 2 s. Count 7 gives 2.331 s, so success comes on the eighth consecutive in-band
            // tick.
            var currentAssertionTimeInSeconds = RefreshTimeInMs * this.minimumAssertionTimeIterationCount++ / 1000d;

            if (currentAssertionTimeInSeconds <= this.MinimumAssertionTimeInSeconds)
            {
                this.Log(
                    $"Temperature in settle band (temperature = {output}, settle setpoint = {setPoint}, settle band = {SettleBandInDegrees} " +
                    $"degrees, assertion time = {currentAssertionTimeInSeconds} of {this.MinimumAssertionTimeInSeconds} s).",
                    Category.Debug);
                return;
            }

            this.Log($"Settle successful (temperature = {output}, settle setpoint = {setPoint}).", Category.Debug);
            this.StopTemperatureRamp();
        }

        private void EndTemperatureControl()
        {
            // Off ends both wait loops in DoGoToTemperature, and the counters are cleared for the
            // next go-to.
            this.controlState = TemperatureControlState.Off;
            this.minimumAssertionTimeIterationCount = 0;
            this.settleTimeoutIterationCount = 0;
        }

        private void StopTemperatureRamp()
        {
            // Reached both after a successful settle and after a settle timeout.
            this.controlState = TemperatureControlState.Settled;
            this.minimumAssertionTimeIterationCount = 0;
            this.settleTimeoutIterationCount = 0;
        }

        private void UpdateTemperatureRampStatus()
        {
            // Ramping ends once a reading first comes within the settle band of the last published
            // setpoint. The settle then starts on this same tick.
            if (this.controlState != TemperatureControlState.Ramping)
            {
                return;
            }

            var output = this.LastTemperature;

            if (!this.IsInSettleBand(output))
            {
                this.Log($"Output temperature is ramping (current temperature = {output})", Category.Debug);
                return;
            }

            this.PrepareForSettle();
        }

        private void PrepareForSettle()
        {
            this.controlState = TemperatureControlState.Settling;
            Log("Starting settle", Category.Info);
            // Both counters restart, so the timeout and the assertion time are measured from the
            // start of the settle.
            this.settleTimeoutIterationCount = 0;
            this.minimumAssertionTimeIterationCount = 0;
        }

        private bool IsInSettleBand(Temperature temperature)
        {
            // Compares raw numbers, without unit conversion, against the setpoint of the last
            // refresh. With setpoint 50 and band 0.5, 49.6 is in the band and 49.4 is not. Exactly
            // 49.5 counts as in because the test uses <=.
            var setpoint = (Temperature)this.SetPointDataChannel.Value;
            // A null reading or a null setpoint throws InvalidOperationException from
            // Nullable.Value.
            var degrees = temperature.Value.Value;
            var result = Math.Abs(setpoint.Value.Value - degrees) <= this.SettleBandInDegrees;
            return result;
        }

        private void SetRampingState()
        {
            // The counters reset, so a new target starts its settle timing afresh.
            this.controlState = TemperatureControlState.Ramping;
            this.settleTimeoutIterationCount = 0;
            this.minimumAssertionTimeIterationCount = 0;
        }

        private Temperature ResolveTemperature(string response, int index = 0)
        {
            // "23.5,400.0" with index 1 yields 400.0 °C. Parsing uses the invariant culture, so a
            // decimal point is expected, and a missing field or non-numeric text throws.
            var value = (double)Convert.ChangeType(response.Split(',')[index], typeof(double), CultureInfo.InvariantCulture);
            return Temperature.Celsius(value);
        }

        private void Log(string message, Category category)
        {
            // Every message is prefixed with the driver name and this instance's Name, as in
            // "Zennelor (<Name>): Connected".
            this.platformLogger.Log($"{this.DriverName} ({this.Name}): {message}", category, Priority.None);
        }
    }
}
