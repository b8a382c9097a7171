/*
 * Checks the settings type three ways: the defaults a driver reports, that Copy and Equals cover
 * every property, and that the validator accepts each range up to and including its bounds.
 */
using System;
using System.Linq;
using MCSPlatformCommon.Settings;
using PrisaDex.MLInfrastructure;
using Xunit;

namespace PrisaDex.Tests;

public class SettingsTests
{
    [Fact]
    public void DefaultSettingsOfferFourInterfacesWithNativeSerialCurrent()
    {
        // The defaults come from a non-simulated driver made through the registry's factory in
        // Host.
        var settings = new Host().CreateDriver(simulated: false).GetDefaultSettings() as ZennelorMk2000BSettings;

        Assert.NotNull(settings);
        Assert.Equal(
            new[] { typeof(NativeSerialSettings), typeof(NativeTcpipSocketSettings), typeof(SerialSettings), typeof(TcpipSocketSettings) },
            settings.SupportedInterfaces.Select(supported => supported.GetType()));
        // The current interface is expected to be the first one offered, native serial.
        Assert.Equal(settings.SupportedInterfaces[0].Name, settings.CurrentInterface);
        Assert.All(settings.SupportedInterfaces, supported => Assert.True(supported.DisableTerminationSettingsChanges));
        Assert.True(((NativeSerialSettings)settings.SupportedInterfaces[0]).DisableSerialSettingsChanges);
        Assert.Equal("Zennelor", settings.Name);
        Assert.False(settings.ApplyGoToTemperatureAtFinish);
        Assert.False(settings.TurnOffHeatersAtFinish);
        Assert.Equal(Temperature.Celsius(21.0), settings.TargetTemperatureAtFinish);
        Assert.Equal(10.0, settings.SimulatorInitialTemperature);
        Assert.Equal(0.01, settings.SettleBandInDegrees);
        Assert.Equal(3.0, settings.MinimumAssertionTimeInSeconds);
        Assert.Equal(1800, settings.SettleTimeoutInSeconds);
        Assert.True(settings.ShowMonitorTemperature);
        Assert.False(settings.HasErrors);
    }

    [Fact]
    public void CopyKeepsEverySettingAndEqualsComparesEachOne()
    {
        // Every property is set away from its default, so a Copy that dropped any of them would
        // fail the equality check below.
        var original = new ZennelorMk2000BSettings
        {
            Name = "Stage",
            IsSimulated = true,
            CurrentInterface = "Serial",
            ApplyGoToTemperatureAtFinish = true,
            TurnOffHeatersAtFinish = true,
            TargetTemperatureAtFinish = Temperature.Celsius(55),
            SettleBandInDegrees = 0.5,
            MinimumAssertionTimeInSeconds = 12,
            SettleTimeoutInSeconds = 90,
            SimulatorInitialTemperature = -20,
            ShowMonitorTemperature = false,
        };

        var copy = (ZennelorMk2000BSettings)original.Copy();

        Assert.Equal(original, copy);
        Assert.Equal(original.GetHashCode(), copy.GetHashCode());
        // Each change alters just one property, so a NotEqual after it shows that Equals compares
        // that property.
        Action<ZennelorMk2000BSettings>[] changes =
        {
            s => s.Name = "Other",
            s => s.IsSimulated = false,
            s => s.CurrentInterface = "TCPIP Socket",
            s => s.ApplyGoToTemperatureAtFinish = false,
            s => s.TurnOffHeatersAtFinish = false,
            s => s.TargetTemperatureAtFinish = Temperature.Celsius(56),
            s => s.SettleBandInDegrees = 0.6,
            s => s.MinimumAssertionTimeInSeconds = 13,
            s => s.SettleTimeoutInSeconds = 91,
            s => s.SimulatorInitialTemperature = -21,
            s => s.ShowMonitorTemperature = true,
        };
        foreach (var change in changes)
        {
            // A fresh copy for each change keeps earlier changes from hiding whether this one
            // alone breaks equality.
            var changed = (ZennelorMk2000BSettings)original.Copy();
            change(changed);
            Assert.NotEqual(original, changed);
        }
    }

    /// <summary>
    /// The bounds under test are a band of 0.005 to 10, an assertion time of 0 to 600 and a timeout
    /// of 0 to 7200. The first two rows sit on all the minimums and all the maximums. Each later
    /// row pushes one value just past one bound, for example a band of 0.004 or a timeout of
    /// 7200.001, and keeps the rest valid.
    /// </summary>
    [Theory]
    [InlineData(0.005, 0, 0, true)]
    [InlineData(10, 600, 7200, true)]
    [InlineData(0.004, 3, 1800, false)]
    [InlineData(10.001, 3, 1800, false)]
    [InlineData(0.01, -0.001, 1800, false)]
    [InlineData(0.01, 600.001, 1800, false)]
    [InlineData(0.01, 3, -0.001, false)]
    [InlineData(0.01, 3, 7200.001, false)]
    public void ValidatorAcceptsTheRangesInclusively(double band, double assertion, double timeout, bool valid)
    {
        var settings = new ZennelorMk2000BSettings
        {
            SettleBandInDegrees = band, MinimumAssertionTimeInSeconds = assertion, SettleTimeoutInSeconds = timeout
        };

        // Only IsValid is checked, not which message the validator gives.
        Assert.Equal(valid, new ZennelorMk2000BSettingsValidator().Validate(settings).IsValid);
    }
}
