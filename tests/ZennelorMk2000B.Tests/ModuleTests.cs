/*
 * Builds a host, which initializes the module, then checks that exactly one driver, Zennelor, is
 * registered as a controller whose factory keeps the very settings object it is given.
 */
using MCSPlatformCommon;
using Xunit;

namespace PrisaDex.Tests;

public class ModuleTests
{
    [Fact]
    public void OnInitializedRegistersAControllerWhoseFactoryTakesTheSettings()
    {
        var host = new Host();

        var driverInfo = Assert.Single(host.Registry.Drivers);
        Assert.Equal("Zennelor", driverInfo.DriverName);
        Assert.Equal(DriverCategory.Controller, driverInfo.DriverCategory);
        var settings = new ZennelorMk2000BSettings();
        var driver = Assert.IsType<ZennelorMk2000BDriver>(driverInfo.Factory(settings));
        Assert.Same(settings, driver.Settings);
    }
}
