/*
 * Drives a simulator made by the module's factory through its own manual timer, one Fire per tick,
 * and checks the ramp, the heater power and what reconnecting resets.
 */
using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Ioc;
using Xunit;

namespace PrisaDex.Tests;

public class SimulatorTests
{
    private readonly ManualTimer timer;
    private readonly ZennelorMk2000BSimulator simulator;

    public SimulatorTests()
    {
        // The simulator comes from the factory the module registers, with a timer of its own.
        var host = new Host();
        var settings = new ZennelorMk2000BSettings { SimulatorInitialTemperature = 10 };
        // Host's timer factory records each timer it makes, so the one made for this simulator is
        // LastTimer.
        simulator = host.Container.Resolve<Func<ZennelorMk2000BSettings, ZennelorMk2000BSimulator>>()(settings);
        timer = host.LastTimer;
        // Connecting starts the timer, and ManualTimer.Fire does nothing while the timer is
        // stopped, so without this no tick would move the simulator.
        simulator.Connected = true;
    }

    [Fact]
    public void RampMovesATenthOfADegreeATickSnapsOntoTheSetPointAndStopsAtTheFloor()
    {
        // At 20 degrees a minute each tick adds 0.1, so from 10 the ramp reads 10.1, then 10.2,
        // then lands on 10.25 rather than 10.3.
        simulator.StartGoToTemperature(Temperature.Celsius(10.25), 20);
        timer.Fire();
        Assert.Equal(10.1, simulator.ActualTemperature, 9);
        timer.Fire();
        Assert.Equal(10.2, simulator.ActualTemperature, 9);
        timer.Fire();
        Assert.Equal(10.25, simulator.ActualTemperature);
        Assert.Equal(ZennelorTemperatureStatus.RampRun, simulator.TemperatureStatus);

        // The rate is expected to stay at 20 even though 60 was asked for, and the next tick still
        // adds only 0.1.
        simulator.StartGoToTemperature(Temperature.Celsius(30), 60);
        Assert.Equal(20, simulator.RampRateInDegreesPerMinute);
        timer.Fire();
        Assert.Equal(10.35, simulator.ActualTemperature, 9);

        simulator.ActualTemperature = -239.95;
        // With no rate given the status is HoldRun. The target of 10 K is -263.15 °C, yet the tick
        // stops at -240 instead of stepping on to -240.05.
        simulator.StartGoToTemperature(new Temperature(10, TemperatureUnits.Kelvin));
        Assert.Equal(ZennelorTemperatureStatus.HoldRun, simulator.TemperatureStatus);
        timer.Fire();
        Assert.Equal(-240, simulator.ActualTemperature);
    }

    [Fact]
    public void HeaterPowerRisesToItsCapKeepsASetPowerAndStopsAtZero()
    {
        simulator.StartGoToTemperature(Temperature.Celsius(100));
        timer.Fire();
        // One tick raises the power to 0.023, and fifty more reach its cap of 1.0.
        Assert.Equal(0.023, simulator.HeaterPower, 9);
        for (var tick = 0; tick < 50; tick++)
        {
            timer.Fire();
        }

        Assert.Equal(1.0, simulator.HeaterPower);

        simulator.HeaterPower = 0.5;
        timer.Fire();
        Assert.Equal(0.5, simulator.HeaterPower);
        Assert.Equal(ZennelorTemperatureStatus.PercentPower, simulator.TemperatureStatus);

        simulator.StopTemperatureControl();
        Assert.Equal(0, simulator.HeaterPower);
        Assert.Equal(ZennelorTemperatureStatus.Stop, simulator.TemperatureStatus);
    }

    [Fact]
    public void ConnectingAgainStartsFromTheInitialTemperature()
    {
        simulator.ActualTemperature = 50;
        simulator.Connected = false;
        Assert.False(timer.IsEnabled);

        simulator.Connected = true;

        Assert.Equal(10, simulator.ActualTemperature);
        Assert.True(timer.IsEnabled);
    }
}
