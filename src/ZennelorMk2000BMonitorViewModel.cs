/*
 * Backs the monitor pane of the Zennelor controller by listening to six driver data channels
 * through weak property-changed handlers. Each new value becomes display text for the bound
 * properties, and the primary reading and control state also go to the template's Value and
 * Status. Updates are skipped while the template's refresh timer is disabled, and a value of the
 * wrong type leaves the previous text in place. A connection or disconnect sets firstConnection,
 * which shows the state as "Ok" while the driver is going to temperature, and a disconnect resets
 * every field to "--". The setpoint command opens a modal dialog and starts a temperature change
 * on the driver.
 */
using System;
using System.ComponentModel;
using System.Windows;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex
{
    public class ZennelorMk2000BMonitorViewModel : BindableBase
    {
        /// <summary>
        /// The template's owner, cast to Window when the setpoint dialog is shown so the dialog
        /// opens over it.
        /// </summary>
        private readonly object owner;
        /// <summary>
        /// Placeholder text for every reading that has no value, both before connection and after a
        /// disconnect.
        /// </summary>
        private const string NotAvailableValue = "--";
        private readonly ZennelorMk2000BDriver model;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        private readonly IUserPreferences userPreferences;
        public DelegateCommand ChangeSetpointCommand { get; }
        public string PrimaryTemperature { get; private set; }
        public string MonitorTemperature { get; private set; }
        public string HeaterPower { get; private set; }
        public string Setpoint { get; private set; }
        public string TemperatureStatus { get; private set; }
        public string ControlState { get; private set; }
        public bool ShowMonitor { get; private set; }

        /// <summary>
        /// Key returned by RegisterDisconnectCallback; it is needed to unregister the callback when
        /// the template closes.
        /// </summary>
        private readonly int disconnectCallbackKey;

        /// <summary>
        /// Set by ConnectionComplete and by a disconnect, and cleared by the first reported state
        /// other than GOING_TO_TEMPERATURE.
        /// </summary>
        private bool firstConnection;

        public ZennelorMk2000BMonitorViewModel(ZennelorMk2000BDriver driver, IMonitorPaneTemplate monitorPaneTemplate,
            IUserPreferences userPreferences)
        {
            owner = monitorPaneTemplate.Owner;
            model = driver;
            // The weak subscription means the driver's event does not by itself keep this view
            // model alive.
            WeakEventManager<ZennelorMk2000BDriver, EventArgs>.AddHandler(model, nameof(ZennelorMk2000BDriver.ConnectionComplete),
                Model_ConnectionComplete);
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.monitorPaneTemplate.TemplateClosing += MonitorPaneTemplate_OnTemplateClosing;
            this.userPreferences = userPreferences;
            disconnectCallbackKey = model.RegisterDisconnectCallback(Model_DisconnectCallback);

            // Runs during construction, before the view binds to these properties, so no change
            // notification is raised here.
            SetNotConnectedValues();
            AddDataChannelEventHandlers();

            ChangeSetpointCommand = new DelegateCommand(ShowChangeSetpointDialog, CanShowChangeSetpointDialog);
            // Read once here; no change notification is raised for this property afterwards.
            ShowMonitor = driver.ZennelorSettings.ShowMonitorTemperature;
        }

        /// <summary>
        /// Only assigns values; callers that need the view refreshed must raise property changes
        /// themselves, as Model_DisconnectCallback does.
        /// </summary>
        private void SetNotConnectedValues()
        {
            monitorPaneTemplate.Value = NotAvailableValue;
            monitorPaneTemplate.Status = "Not connected";
            PrimaryTemperature = NotAvailableValue;
            MonitorTemperature = NotAvailableValue;
            Setpoint = NotAvailableValue;
            HeaterPower = NotAvailableValue;
            TemperatureStatus = NotAvailableValue;
            ControlState = NotAvailableValue;
        }

        private void AddDataChannelEventHandlers()
        {
            if (model == null)
                return;

            model.PrimaryTemperatureDataChannel.AddWeakPropertyChangedHandler(
                PrimaryTemperatureDataChannel_PropertyChanged);
            model.MonitorTemperatureDataChannel.AddWeakPropertyChangedHandler(
                MonitorTemperatureDataChannel_PropertyChanged);
            model.HeaterPowerDataChannel.AddWeakPropertyChangedHandler(
                HeaterPowerDataChannel_PropertyChanged);
            model.StateDataChannel.AddWeakPropertyChangedHandler(
                StateDataChannel_PropertyChanged);
            model.SetPointDataChannel.AddWeakPropertyChangedHandler(
                SetPointDataChannel_PropertyChanged);
            model.TemperatureStatusDataChannel.AddWeakPropertyChangedHandler(
                TemperatureStatusDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Returns "--" when either the temperature or its Value is null. Otherwise it formats the
        /// number in the temperature's own units, with the user's preferred digit count.
        /// </summary>
        private string GenerateTemperatureTextWithUnits(Temperature temperature)
        {
            if (temperature?.Value == null)
            {
                return NotAvailableValue;
            }

            var temperatureInDisplayUnits = temperature.Value.Value;
            return FormatValue(temperatureInDisplayUnits, userPreferences.PreferredTemperatureDigits,
                temperature.Units.GetDescription());
        }

        private string FormatValue(double value, int significantDigits, string units)
        {
            // The unit text is appended directly after the number, with no separator.
            return $"{EngineeringNotationWithUnitPrefix.ToEngineeringNotationWithNoUnitPrefix(value, significantDigits)}{units}";
        }

        private bool CanShowChangeSetpointDialog()
        {
            // CanExecute follows the driver's Connected flag at the moment it is queried.
            return model.Connected;
        }

        private void ShowChangeSetpointDialog()
        {
            try
            {
                // The dialog starts from the driver's current setpoint temperature.
                var dialogParameters = new ChangeSetpointDialogParameters(model.SetPointTemperature);
                var viewModel = new ChangeSetpointDialogViewModel(dialogParameters, userPreferences);
                var view = new ChangeSetpointDialog(viewModel) { Owner = (Window)owner };

                // ShowDialog returns a nullable bool; only true continues, so a cancel or a closed
                // window leaves the driver untouched.
                var result = view.ShowDialog();
                if (result != true)
                    return;

                // A ramp rate entered in the dialog selects the ramped overload; otherwise the
                // driver's plain go-to-temperature call is used.
                if (viewModel.RampRateInDegreesPerMinute.HasValue)
                    model.StartGoToTemperature(viewModel.SetPointTemperature, viewModel.RampRateInDegreesPerMinute.Value);
                else
                    model.StartGoToTemperature(viewModel.SetPointTemperature);
            }
            catch (Exception ex)
            {
                // Unlike the data channel handlers, which only report, a failure anywhere in the
                // dialog or the setpoint change also disconnects.
                monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex, "Error updating setpoint.");
            }
        }

        private void MonitorPaneTemplate_OnTemplateClosing(object sender, EventArgs e)
        {
            // Removes this handler first so that a repeated close does not run the teardown again.
            monitorPaneTemplate.TemplateClosing -= MonitorPaneTemplate_OnTemplateClosing;
            model.UnRegisterDisconnectCallback(disconnectCallbackKey);
            model.ConnectionComplete -= Model_ConnectionComplete;
        }

        private void Model_ConnectionComplete(object sender, EventArgs e)
        {
            firstConnection = true;
        }

        private void Model_DisconnectCallback()
        {
            firstConnection = true;
            SetNotConnectedValues();
            // In Prism's BindableBase a null property name tells bindings that every property
            // changed, so all the "--" values refresh at once.
            RaisePropertyChanged(null);
            monitorPaneTemplate.ClearFault();
        }

        private void PrimaryTemperatureDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes to other properties of the channel are ignored.
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            // While the refresh timer is disabled the pane keeps showing its last text.
            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                // A null or non-Temperature value is ignored, leaving the previous reading
                // displayed.
                if (!(model.PrimaryTemperatureDataChannel.Value is Temperature temperature))
                    return;

                var newValue = GenerateTemperatureTextWithUnits(temperature);
                // The primary reading is the one also pushed to the template's Value.
                monitorPaneTemplate.Value = newValue;
                PrimaryTemperature = newValue;
                RaisePropertyChanged(nameof(PrimaryTemperature));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating primary temperature data channel");
            }
        }

        private void MonitorTemperatureDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                if (!(model.MonitorTemperatureDataChannel.Value is Temperature temperature))
                    return;
                var newValue = GenerateTemperatureTextWithUnits(temperature);
                // Only the bound property changes; the template's Value stays on the primary
                // reading.
                MonitorTemperature = newValue;
                RaisePropertyChanged(nameof(MonitorTemperature));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating monitor temperature data channel");
            }
        }

        private void HeaterPowerDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                // The power is taken as a fraction. For example, 0.25 becomes 25, is formatted
                // with three significant digits and no unit, and then gets "%" appended.
                if (!(model.HeaterPowerDataChannel.Value is double power))
                    return;
                var formattedPower = FormatValue(power * 100, 3, string.Empty);
                HeaterPower = formattedPower + "%";

                RaisePropertyChanged(nameof(HeaterPower));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating heater power data channel");
            }
        }


        private void StateDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                // Values not defined in the enum are skipped; a value that Enum.IsDefined cannot
                // check throws and is reported by the catch below.
                if (!Enum.IsDefined(typeof(TemperatureControlState), model.StateDataChannel.Value))
                    return;
                var state = (TemperatureControlState)model.StateDataChannel.Value;
                var stateText = state.GetDescription();
                // Trace after a connection: states GOING_TO_TEMPERATURE, GOING_TO_TEMPERATURE,
                // then another state show "Ok", "Ok", then that state's description. From then on
                // every state shows its own text until the next connection or disconnect.
                if (firstConnection && !state.Equals(TemperatureControlState.GOING_TO_TEMPERATURE))
                    firstConnection = false;

                if (firstConnection)
                    stateText = "Ok";

                // The control state text doubles as the template's status line.
                monitorPaneTemplate.Status = stateText;
                ControlState = stateText;
                RaisePropertyChanged(nameof(ControlState));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating state data channel");
            }
        }

        private void SetPointDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                if (!(model.SetPointDataChannel.Value is Temperature temperature))
                    return;

                var newValue = GenerateTemperatureTextWithUnits(temperature);
                // Like the monitor reading, the setpoint only updates its own bound property.
                Setpoint = newValue;
                RaisePropertyChanged(nameof(Setpoint));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating setpoint data channel");
            }
        }

        private void TemperatureStatusDataChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(DataChannel.Value))
                return;

            if (!monitorPaneTemplate.RefreshTimer.IsEnabled)
                return;

            try
            {
                if (!Enum.IsDefined(typeof(ZennelorTemperatureStatus), model.TemperatureStatusDataChannel.Value))
                    return;
                // The cast is safe after the IsDefined check; the enum's description becomes the
                // status text.
                var newValue = ((ZennelorTemperatureStatus)model.TemperatureStatusDataChannel.Value).GetDescription();

                TemperatureStatus = newValue;
                RaisePropertyChanged(nameof(TemperatureStatus));
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                    "Zennelor monitor pane error updating temperature status data channel");
            }
        }
    }
}
