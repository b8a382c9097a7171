using PrisaDex.MCSPlatform.Utilities.ViewModels;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// View Model for the Settings screen of an ZennelorMk2000B device.
    /// </summary>
    public class ZennelorMk2000BSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZennelorMk2000BSettingsViewModel"/> class.
        /// </summary>
        /// <param name="eventAggregator">
        /// The event aggregator.
        /// </param>
        /// <param name="globalExecutionService">
        /// The global execution service.
        /// </param>
        public ZennelorMk2000BSettingsViewModel(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            Title = "mK2000B Settings";
            // The view model owns a fresh settings object; every property below reads and writes
            // through it via the Settings cast, so Model must stay an ZennelorMk2000BSettings.
            Model = new ZennelorMk2000BSettings();
        }

        /// <summary>
        /// Gets or sets whether to apply the go to temperature setting when it finishes its monitor scan.
        /// </summary>
        public bool ApplyGoToTemperatureAtFinish
        {
            get { return Settings.ApplyGoToTemperatureAtFinish; }
            set
            {
                // Returning early on an equal value avoids a redundant change notification and
                // keeps bindings from looping.
                if (Settings.ApplyGoToTemperatureAtFinish == value)
                {
                    // No change.
                    return;
                }

                Settings.ApplyGoToTemperatureAtFinish = value;
                RaisePropertyChanged("ApplyGoToTemperatureAtFinish");
            }
        }

        /// <summary>
        /// Gets or sets whether to turn off heaters after finish a monitor scan.
        /// </summary>
        public bool TurnOffHeatersAtFinish
        {
            get { return Settings.TurnOffHeatersAtFinish; }
            set
            {
                if (Settings.TurnOffHeatersAtFinish == value)
                {
                    // No change.
                    return;
                }

                Settings.TurnOffHeatersAtFinish = value;
                RaisePropertyChanged("TurnOffHeatersAtFinish");
            }
        }

        /// <summary>
        /// Gets or sets the temperature that after finish the monitor scan, the device will go to.
        /// </summary>
        public Temperature TargetTemperatureAtFinish
        {
            get { return Settings.TargetTemperatureAtFinish; }
            set
            {
                // Equals is called on the stored value, so the stored temperature must not be null
                // when the view binds.
                if (Settings.TargetTemperatureAtFinish.Equals(value))
                {
                    // No change.
                    return;
                }

                Settings.TargetTemperatureAtFinish = value;
                // Validation runs before the change is raised so the view sees the validation
                // state that matches the new value.
                ValidateModel();
                RaisePropertyChanged("TargetTemperatureAtFinish");
            }
        }

        /// <summary>
        /// Gets or sets the temperature settle band for completing a run.
        /// </summary>
        public double SettleBandInDegrees
        {
            get
            {
                return Settings.SettleBandInDegrees;
            }

            set
            {
                // Doubles are compared through MathHelper rather than ==, so a value within its
                // tolerance counts as unchanged and raises nothing.
                if (MathHelper.AreEqual(Settings.SettleBandInDegrees, value))
                {
                    // No change.
                    return;
                }

                Settings.SettleBandInDegrees = value;
                ValidateModel();
                RaisePropertyChanged("SettleBandInDegrees");
            }
        }

        /// <summary>
        /// Gets or sets the minimum number of seconds that the setpoint temperature must be within the settle band before a run can complete.
        /// </summary>
        public double MinimumAssertionTimeInSeconds
        {
            get
            {
                return Settings.MinimumAssertionTimeInSeconds;
            }

            set
            {
                if (MathHelper.AreEqual(Settings.MinimumAssertionTimeInSeconds, value))
                {
                    // No change.
                    return;
                }

                Settings.MinimumAssertionTimeInSeconds = value;
                ValidateModel();
                RaisePropertyChanged("MinimumAssertionTimeInSeconds");
            }
        }

        /// <summary>
        /// Gets or sets the settle timeout(in seconds).
        /// </summary>
        public double SettleTimeoutInSeconds
        {
            get
            {
                return Settings.SettleTimeoutInSeconds;
            }

            set
            {
                if (MathHelper.AreEqual(Settings.SettleTimeoutInSeconds, value))
                {
                    // No change.
                    return;
                }

                Settings.SettleTimeoutInSeconds = value;
                ValidateModel();
                RaisePropertyChanged("SettleTimeoutInSeconds");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the monitor (sample) temperature field.
        /// </summary>
        public bool ShowMonitorTemperature
        {
            get
            {
                return Settings.ShowMonitorTemperature;
            }

            set
            {
                if (Settings.ShowMonitorTemperature == value)
                {
                    // No change.
                    return;
                }

                Settings.ShowMonitorTemperature = value;
                // This setter also revalidates, although the two finish flags above do not.
                ValidateModel();
                RaisePropertyChanged("ShowMonitorTemperature");
            }
        }

        private ZennelorMk2000BSettings Settings
        {
            // A direct cast: if Model is ever replaced by another type this throws
            // InvalidCastException on the next property access.
            get { return (ZennelorMk2000BSettings)Model; }
        }

        /// <summary>
        /// Handles the on navigated to.
        /// </summary>
        /// <param name="navigationContext">
        /// The navigation context.
        /// </param>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            // The logger is resolved from the global container on each navigation, not injected,
            // so the container must be initialised before this screen is shown.
            var loggerFacade = Prism.Ioc.ContainerLocator.Container.Resolve<ILoggerFacade>();
            loggerFacade.Log("ZennelorMk2000BSettingsViewModel.OnNavigatedTo()", Category.Info);

            // Logging brackets the base call so a failure during navigation shows as a start entry
            // with no matching finish entry.
            base.OnNavigatedTo(navigationContext);

            loggerFacade.Log("Finished navigating to ZennelorMk2000BSettingsViewModel", Category.Info);
        }

        private void ValidateModel()
        {
            ((ModelBase)Model).ValidateModel();
        }
    }
}
