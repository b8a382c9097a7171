// Stand-in for the maker's PrisaDex.MCSPlatform.Utilities library: the base of a device's
// settings tab, with only the members the module calls, written from its callers.
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>
    /// A settings tab edits the settings it is navigated to with.
    /// </summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
    {
        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public string Title { get; set; }

        /// <summary>
        /// The settings edited; settings that compare equal may still be other objects.
        /// </summary>
        public DeviceSettings Model { get; set; }

        /// <summary>
        /// Adopts the "DeviceSettings" parameter as the model and refreshes every binding.
        /// </summary>
        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            if (navigationContext.Parameters.TryGetValue("DeviceSettings", out var settings))
            {
                Model = (DeviceSettings)settings;
            }

            RaisePropertyChanged(null);
        }
    }
}
