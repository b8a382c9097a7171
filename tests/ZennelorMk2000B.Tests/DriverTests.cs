/*
 * Tests the Zennelor mk2000B driver through a Host that creates it and steps its refresh with Tick
 * and TickUntil. The host also exposes a communicator whose Replies the tests script and whose
 * Writes they read back. SimulatedDriverTests create the driver with true and check connection,
 * go-to, settling, cancellation and the finish operation by ticking. Blocking calls such as
 * GoToTemperature run under Task.Run so that the test thread stays free to tick. RealDriverTests
 * create the driver with false and connect in the constructor. They check how scripted replies
 * become readings and channel values, and which command strings are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.Communicators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Xunit;

namespace PrisaDex.Tests;

public class SimulatedDriverTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own host,
    /// timer and driver, and nothing carries over between tests.
    /// </summary>
    private readonly Host host = new();

    [Fact]
    public void ConnectCopiesTheSettleSettingsAndDisconnectStopsTheRefresh()
    {
        // The flag is true throughout this class and false in RealDriverTests, where the replies
        // are scripted through host.Communicator.
        var driver = host.CreateDriver(true, settings =>
        {
            settings.SettleBandInDegrees = 0.5;
            settings.MinimumAssertionTimeInSeconds = 7;
            settings.SettleTimeoutInSeconds = 60;
        });
        var completed = 0;
        var disconnected = 0;
        driver.ConnectionComplete += (sender, e) => completed++;
        driver.RegisterDisconnectCallback(() => disconnected++);

        driver.Connected = true;
        // One tick follows the connect before anything is checked. ConnectionComplete, the copied
        // settle settings and the readings are all asserted after it.
        host.Tick();

        Assert.Equal(1, completed);
        Assert.Equal(TemperatureControlState.ControllerOff, driver.ControlState);
        Assert.Equal(0.5, driver.SettleBandInDegrees);
        Assert.Equal(7, driver.MinimumAssertionTimeInSeconds);
        Assert.Equal(60, driver.SettleTimeoutInSeconds);
        Assert.Equal(10, driver.LastTemperature.Value!.Value, 0.01);
        Assert.Equal(14.3, ((Temperature)driver.MonitorTemperatureDataChannel.Value).Value!.Value, 0.01);

        // After Disconnect the callback has run exactly once and the host's timer is disabled.
        // Reading Temperature then throws InvalidOperationException instead of returning a stale
        // value.
        driver.Disconnect();

        Assert.False(driver.Connected);
        Assert.Equal(1, disconnected);
        Assert.False(host.LastTimer.IsEnabled);
        Assert.Throws<InvalidOperationException>(() => driver.Temperature);
    }

    [Fact]
    public async Task GoToTemperatureReturnsOnceSettledAtTheSetPoint()
    {
        var driver = host.CreateDriver(true);
        driver.Connected = true;
        var states = new List<TemperatureControlState>();

        // GoToTemperature does not return until the state is Settled, and the state only moves
        // when the host ticks. It therefore runs on a pool thread while this thread ticks.
        var run = Task.Run(() => driver.GoToTemperature(Temperature.Celsius(12)));
        host.TickUntil(() =>
        {
            states.Add(driver.ControlState);
            return driver.ControlState == TemperatureControlState.Settled;
        });

        await run.WaitAsync(TimeSpan.FromSeconds(5));
        // ControllerOff samples are dropped, and Distinct keeps the first-seen order. The
        // remaining sequence must therefore be exactly Ramping, then Settling, then Settled, with
        // no other state in between.
        Assert.Equal(
            new[] { TemperatureControlState.Ramping, TemperatureControlState.Settling, TemperatureControlState.Settled },
            states.Where(state => state != TemperatureControlState.ControllerOff).Distinct());
        Assert.Equal(12, driver.LastTemperature.Value!.Value, 0.01);
        Assert.Equal(Temperature.Celsius(12), driver.SetPointTemperature);
    }

    [Fact]
    public async Task SettlingEndsByTheTimeoutOrGoesOffWhenTheControllerStops()
    {
        var driver = host.CreateDriver(true, settings =>
        {
            // With a 600 s minimum assertion time and a 2 s timeout, the Settled state reached at
            // the second TickUntil is the one the timeout gives.
            settings.MinimumAssertionTimeInSeconds = 600;
            settings.SettleTimeoutInSeconds = 2;
        });
        driver.Connected = true;

        driver.StartGoToTemperature(Temperature.Celsius(10.5));
        // TickUntil's bool result is asserted here, so a state that is not reached within the
        // given count fails the test instead of hanging it.
        Assert.True(host.TickUntil(() => driver.ControlState == TemperatureControlState.Settling, 20));
        Assert.True(host.TickUntil(() => driver.ControlState == TemperatureControlState.Settled, 10));

        var run = Task.Run(() => driver.GoToTemperature(Temperature.Celsius(11)));
        Assert.True(host.TickUntil(() => driver.ControlState == TemperatureControlState.Settling, 20));
        // Stopping while a go-to waits in Settling sets the state to Off after one tick. The
        // waiting GoToTemperature then throws InvalidOperationException, and its message names
        // Off.
        driver.StopTemperatureControl();
        host.Tick();

        Assert.Equal(TemperatureControlState.Off, driver.ControlState);
        var abandoned = await Assert.ThrowsAsync<InvalidOperationException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains("Off", abandoned.Message);
    }

    [Fact]
    public void RefusesWhatTheControllerCannotTake()
    {
        var driver = host.CreateDriver(true);
        driver.Connected = true;

        // Power is accepted only from -1 to 1, so 1.01 and -1.01 are refused. An unknown sensor
        // name gives ArgumentException.
        Assert.Throws<InvalidOperationException>(() => driver.HeaterPower = 1.01);
        Assert.Throws<InvalidOperationException>(() => driver.HeaterPower = -1.01);
        Assert.Throws<ArgumentException>(() => driver.GetTemperature("XX"));
        driver.HeaterPower = 0.4;
        host.Tick();
        // Once the power write and a tick have put the controller into Percent Power, a go-to is
        // refused with a message that names that mode.
        var refused = Assert.Throws<InvalidOperationException>(() => driver.GoToTemperature(Temperature.Celsius(20)));
        Assert.Contains("Percent Power", refused.Message);
    }

    [Fact]
    public async Task CancelLongRunningProcessesEndsAWaitingGoToTemperature()
    {
        var driver = host.CreateDriver(true);
        driver.Connected = true;

        var run = Task.Run(() => driver.GoToTemperature(Temperature.Celsius(50)));
        // No tick is made before this check, so the go-to itself has to set Ramping.
        // CancelLongRunningProcesses then ends the wait, and ThrowsAnyAsync also accepts
        // TaskCanceledException.
        Assert.True(SpinWait.SpinUntil(() => driver.ControlState == TemperatureControlState.Ramping, TimeSpan.FromSeconds(5)));
        driver.CancelLongRunningProcesses();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void FinishOperationDescribesAndRunsTheChosenActionsInOrder()
    {
        Assert.Equal("No changes to instrument", host.CreateDriver(true).GetFinishOperation().Description);
        Assert.Equal("Turn off heaters at finish",
            host.CreateDriver(true, settings => settings.TurnOffHeatersAtFinish = true).GetFinishOperation().Description);
        var driver = host.CreateDriver(true, settings =>
        {
            settings.ApplyGoToTemperatureAtFinish = true;
            settings.TurnOffHeatersAtFinish = true;
            settings.TargetTemperatureAtFinish = Temperature.Celsius(12);
        });
        var finish = driver.GetFinishOperation();
        // The description joins the chosen actions in order with ", ". With neither action chosen,
        // the description is "No changes to instrument".
        Assert.Equal("Go to temperature 12 °C, Turn off heaters at finish", finish.Description);
        driver.Connected = true;

        var run = Task.Run(finish.Execute);
        host.TickUntil(() => run.IsCompleted);

        Assert.True(run.IsCompletedSuccessfully);
        Assert.Equal(TemperatureControlState.Settled, driver.ControlState);
        Assert.Equal(12, driver.Temperature.Value!.Value, 0.01);
        // The status ends at Stop while the temperature sits settled at 12. This shows that the
        // heaters were turned off after the go-to finished, not before it.
        Assert.Equal(ZennelorTemperatureStatus.Stop, driver.TemperatureStatus);
    }
}

public class RealDriverTests
{
    private readonly Host host = new();
    private readonly ZennelorMk2000BDriver driver;

    public RealDriverTests()
    {
        driver = host.CreateDriver(false);
        driver.Connected = true;
    }

    [Fact]
    public void ReadsComeFromTheControllersReplies()
    {
        var replies = host.Communicator.Replies;
        replies["TEMPerature:CTEMperature?"] = "25.5";
        replies["TEMPerature:MTEMperature?"] = "30.25";
        replies["TEMPerature:PTEMperature?"] = "20.9";
        replies["TEMPerature:SPOint?"] = "40";
        replies["TEMPerature:STATus?"] = "5";
        replies["TEMPerature:ERRor?"] = "4";
        replies["TEMPerature:POWer?"] = "0.25";
        replies["TEMPerature:RANGe?"] = "-100.0,350.0";

        // Each scripted reply maps to one property. For example, status 5 gives PercentPower,
        // error 4 gives SetpointOutOfRange, and MaxTemperature takes the second field of
        // "-100.0,350.0", which is 350.
        Assert.Equal(Temperature.Celsius(25.5), driver.Temperature);
        Assert.Equal(Temperature.Celsius(30.25), driver.GetTemperature(ZennelorMk2000BDriver.MonitorTemperatureSensor));
        Assert.Equal(Temperature.Celsius(20.9), driver.GetTemperature(ZennelorMk2000BDriver.ProtectionTemperatureSensor));
        Assert.Equal(Temperature.Celsius(40), driver.SetPointTemperature);
        Assert.Equal(ZennelorTemperatureStatus.PercentPower, driver.TemperatureStatus);
        Assert.Equal(ZennelorError.SetpointOutOfRange, driver.ErrorCode);
        Assert.Equal(0.25, driver.HeaterPower);
        Assert.Equal(Temperature.Celsius(350), driver.MaxTemperature);
    }

    [Fact]
    public void CommandsAreSentInCelsiusAndTheStateFollows()
    {
        // Kelvin is converted before sending: 373.15 K minus 273.15 gives "HOLD 100". With a rate,
        // RAMP carries the set point and then the rate, so 273.15 K at rate 5 gives "RAMP 0,5".
        driver.StartGoToTemperature(new Temperature(373.15, TemperatureUnits.Kelvin));
        driver.StartGoToTemperature(new Temperature(273.15, TemperatureUnits.Kelvin), 5);
        // A decimal comma in the user's culture stays out of the commands.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Under de-DE, 100.5 would print as "100,5", and that comma would read as a second
            // RAMP argument. The expected writes show that the invariant "100.5" is sent.
            driver.StartGoToTemperature(Temperature.Celsius(100.5));
            driver.StartGoToTemperature(Temperature.Celsius(0.5), 2.5);
            driver.HeaterPower = 0.5;
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        driver.StopTemperatureControl();

        Assert.Equal(
            new[]
            {
                "TEMPerature:HOLD 100", "TEMPerature:RAMP 0,5", "TEMPerature:HOLD 100.5", "TEMPerature:RAMP 0.5,2.5",
                "TEMPerature:RPP 0.5", "TEMPerature:STOP"
            },
            host.Communicator.Writes);
        // The state still follows the last go-to, which carried a rate. Neither the power write
        // nor STOP has moved it from Ramping without a tick.
        Assert.Equal(TemperatureControlState.Ramping, driver.ControlState);
    }

    [Fact]
    public void RefreshPutsTheRealTimeInformationIntoTheChannelsAndDisconnectsOnABadReply()
    {
        var replies = host.Communicator.Replies;
        // The fields after "RTI:0:" are primary 25.5, monitor 30.25, protection 0, set point 0,
        // rate 0, power 0.42 and status 1. The set point channel reads 25, so it comes from the
        // SPOint? reply and not from this field.
        replies["TEMPerature:RTINformation?"] = "RTI:0:25.5,30.25,0,0,0,0.42,1";
        replies["TEMPerature:STATus?"] = "1";
        replies["TEMPerature:SPOint?"] = "25";

        host.Tick();

        Assert.Equal(Temperature.Celsius(25.5), driver.PrimaryTemperatureDataChannel.Value);
        Assert.Equal(Temperature.Celsius(30.25), driver.MonitorTemperatureDataChannel.Value);
        Assert.Equal(0.42, driver.HeaterPowerDataChannel.Value);
        Assert.Equal(ZennelorTemperatureStatus.HoldRun, driver.LastTemperatureStatus);
        Assert.Equal(ZennelorTemperatureStatus.HoldRun, driver.TemperatureStatusDataChannel.Value);
        Assert.Equal(Temperature.Celsius(25), driver.SetPointDataChannel.Value);
        Assert.Equal(TemperatureControlState.ControllerOff, driver.StateDataChannel.Value);

        // The reply is one field short, so RefreshStatus throws InstrumentCommunicationException,
        // and the next tick leaves the driver disconnected.
        replies["TEMPerature:RTINformation?"] = "RTI:0:25.5,30.25,0,0,0,0.42";
        Assert.Throws<InstrumentCommunicationException>(() => driver.RefreshStatus());
        host.Tick();
        Assert.False(driver.Connected);
    }
}
