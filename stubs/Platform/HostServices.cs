// Stand-in for the host program's services that it hands the module through the container.
using System.Collections.Generic;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure.Enums;

namespace MCSPlatformCommon.Drivers
{
    public class DriverRegistry : IDriverRegistry
    {
        private readonly List<DriverInfo> drivers = new List<DriverInfo>();

        public IEnumerable<DriverInfo> Drivers => drivers;

        public void Register(InstrumentDriverBase driver, System.Func<DeviceSettings, InstrumentDriverBase> factory)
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
}
