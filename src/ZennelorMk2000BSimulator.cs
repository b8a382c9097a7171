using System;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex
{
    /// <summary>
    /// Mk200B simulator class for simulating the Mk200B behavior.
    /// </summary>
    public class ZennelorMk2000BSimulator
    {
        /// <summary>
        /// The simulator loop timer interval in milliseconds.
        /// </summary>
        public const int TimerIntervalInMilliseconds = 300;

        /// <summary>
        /// The maximum temperature for the simulator temperature.
        /// </summary>
        public const double MaxTemperatureInCelsius = 400.0;

        /// <summary>
        /// The temperature difference between the sample and monitor temperatures.
        /// </summary>
        public const double MonitorOffset = 4.3;

        /// <summary>
        /// The fixed temperature of the platform temperature.
        /// </summary>
        public const double FixedPlatformTemperature = 20.9;

        /// <summary>
        /// The maximum rate of change of temperature driver supports.
        /// </summary>
        public const double MaxRampRateInDegreesPerMinute = 20.0;

        /// <summary>
        /// The lowest temperature the simulator temperature can reach.
        /// </summary>
        public const double BaseTemperatureInCelsius = -240.0;

        /// <summary>
        /// The base of the heater.
        /// </summary>
        public const double BaseHeaterOutput = 0.08;

        /// <summary>
        /// The base heater increments.
        /// </summary>
        public const double HeaterIncrement = 0.023;

        /// <summary>
        /// One Random is shared by all instances; Random is not thread-safe, so every use goes
        /// through RandomLock.
        /// </summary>
        private static readonly Random RandomGenerator = new Random();
        private static readonly object RandomLock = new object();
        private readonly ITimer timer;
        private readonly ZennelorMk2000BSettings settings;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZennelorMk2000BSimulator"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        /// <param name="timer">The simulator timer.</param>
        public ZennelorMk2000BSimulator(ZennelorMk2000BSettings settings, ITimer timer)
        {
            this.settings = settings;
            this.timer = timer;
            // Every tick advances the simulation by one 300 ms step, so ramp arithmetic in
            // Timer_Tick depends on this interval.
            this.timer.Interval = TimeSpan.FromMilliseconds(TimerIntervalInMilliseconds);
            this.timer.Tick += Timer_Tick;
            this.SetInitialSimulatorValues();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the simulator has been connected or not.
        /// </summary>
        public bool Connected
        {
            // Connection state is the timer state: the simulator counts as connected exactly while
            // ticks run.
            get { return this.timer.IsEnabled; }
            set
            {
                if (value)
                {
                    // Reconnecting resets status, setpoint, ramp rate, heater power and
                    // temperature, so nothing from an earlier session carries over.
                    this.SetInitialSimulatorValues();
                    timer.Start();
                    return;
                }

                timer.Stop();
            }
        }

        /// <summary>
        /// Gets the simulated error code.
        /// <remarks>
        /// Currently the error code is always none.
        /// </remarks>
        /// </summary>
        public ZennelorError ErrorCode
        {
            get { return ZennelorError.None; }
        }

        /// <summary>
        /// Gets the temperature status.
        /// </summary>
        public ZennelorTemperatureStatus TemperatureStatus
        {
            get { return this.temperatureStatus; }
        }

        /// <summary>
        /// Gets the temperature that the device is set to to go to.
        /// </summary>
        public Temperature SetPoint
        {
            get { return this.setPoint; }
            // The setpoint is kept in Celsius whatever unit the caller passes.
            private set { this.setPoint = value.ConvertTo(TemperatureUnits.Celsius); }
        }

        /// <summary>
        /// Gets the ramp rate in degrees per minute.
        /// </summary>
        public double RampRateInDegreesPerMinute { get; private set; }

        /// <summary>
        /// Gets the temperature that the device is attempting to get to and maintaining.
        /// Does not display the heating power or the plate temperature.
        /// </summary>
        public Temperature Temperature
        {
            // Each read adds fresh noise, so two reads in a row differ even when ActualTemperature
            // is unchanged.
            get { return this.AddRandomTemperatureNoise(this.ActualTemperature); }
        }

        /// <summary>
        /// Gets or sets the actual temperature of the simulator.
        /// </summary>
        public double ActualTemperature { get; set; }

        /// <summary>
        /// Gets the temperature that the monitor sensor reads as, i.e. monitor temperature.
        /// </summary>
        public Temperature MonitorTemperature
        {
            get { return this.AddRandomTemperatureNoise(this.ActualTemperature + MonitorOffset); }
        }

        /// <summary>
        /// Gets the fixed platform temperature.
        /// </summary>
        public Temperature ProtectionTemperature
        {
            // Noise factor 7 gives a spread of ±0.0035 degrees around the fixed value, against
            // ±0.006 for the default factor 12.
            get { return this.AddRandomTemperatureNoise(FixedPlatformTemperature, 7); }
        }

        /// <summary>
        /// Gets the power heater is at.
        /// </summary>
        public double HeaterPower
        {
            get { return this.heaterPower; }
            set
            {
                // Writing any power value, including zero, switches the status to PercentPower so
                // the tick loop leaves the power alone.
                temperatureStatus = ZennelorTemperatureStatus.PercentPower;
                heaterPower = value;
            }
        }

        /// <summary>
        /// Starts the simulator to go to the target temperature.
        /// </summary>
        /// <param name="temperature">The target temperature.</param>
        public void StartGoToTemperature(Temperature temperature)
        {
            StartGoToTemperature(temperature, MaxRampRateInDegreesPerMinute);
            // The overload sets RampRun; this line then overrides it with HoldRun, so this order
            // must be kept.
            this.temperatureStatus = ZennelorTemperatureStatus.HoldRun;
        }

        /// <summary>
        /// Starts the simulator to go to the target temperature with the given ramp rate.
        /// </summary>
        /// <param name="temperature">The target temperature.</param>
        /// <param name="rampRateInDegreesPerMinute">The ramp rate in degree per minute</param>
        public void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            this.temperatureStatus = ZennelorTemperatureStatus.RampRun;
            this.SetPoint = temperature;
            // Requested rates above 20 degrees per minute are clamped; lower and negative rates
            // pass through unchanged.
            this.RampRateInDegreesPerMinute = Math.Min(rampRateInDegreesPerMinute, MaxRampRateInDegreesPerMinute);
        }

        /// <summary>
        /// Set the simulator temperature status.
        /// </summary>
        /// <param name="status">The temperature status to set.</param>
        public void SetTemperatureStatus(ZennelorTemperatureStatus status)
        {
            this.temperatureStatus = status;
        }

        /// <summary>
        /// Stops the simulator temperature control.
        /// </summary>
        public void StopTemperatureControl()
        {
            this.temperatureStatus = ZennelorTemperatureStatus.Stop;
            this.heaterPower = 0;
        }

        private ZennelorTemperatureStatus temperatureStatus;
        private double heaterPower;
        private Temperature setPoint;
        private bool tickLock;

        private void SetInitialSimulatorValues()
        {
            this.temperatureStatus = ZennelorTemperatureStatus.Stop;
            this.SetPoint = new Temperature(0, TemperatureUnits.Kelvin);
            this.RampRateInDegreesPerMinute = MaxRampRateInDegreesPerMinute;
            // The starting temperature is read from settings at each reset, so a settings change
            // takes effect on the next connect.
            this.ActualTemperature = this.settings.SimulatorInitialTemperature;
            this.heaterPower = 0;
        }

        private Temperature AddRandomTemperatureNoise(double temperatureValue, double factor = 12.0)
        {
            lock (RandomLock)
            {
                // NextDouble is in [0, 1), so noise lies in [-factor/2000, factor/2000); for
                // factor 12 that is ±0.006 degrees.
                var noise = (RandomGenerator.NextDouble() - 0.5) * factor / 1000.0;
                return Temperature.Celsius(temperatureValue + noise);
            }
        }

        private double RandomNumber
        {
            get
            {
                lock (RandomLock)
                {
                    return RandomGenerator.NextDouble();
                }
            }
        }

        /// <summary>
        /// Simulator loop:
        ///
        /// When simulator is in Hold or Ramp status:
        ///    no change, if differ < ramp speed, increment or decrement temperature by ramp rate.
        ///    
        ///    When get close to the setpoint temperature:
        ///      Have 0.08 heater power, when less than 0.1 degree to go, until actual temperature equal the sepoint temperature.
        ///      
        ///    When more than 0.1 degree difference:
        ///      HeaterPower = HeaterPower + HeaterInc
        ///      if Heater power > 1.0, Heater Power = 1.0
        /// 
        /// When the simulator is in Percent Power status:
        ///    maintain the percent power setting the consumer set.
        ///    
        /// When the simulator is in other status:
        ///    set the heater power to 0.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            // tickLock stops a tick from re-entering the update while an earlier one is still
            // running.
            if (this.tickLock)
            {
                // Do nothing if timer tick handler is still processing previous tick, app worked too slow?
                return;
            }
            
            try
            {
                this.tickLock = true;

                // The setpoint value is in Celsius, like ActualTemperature, the floor and the
                // readings in this loop.
                var setPointTemperature = this.SetPoint.Value.Value;

                var inHoldRunOrRampRun = this.TemperatureStatus == ZennelorTemperatureStatus.HoldRun
                    || this.TemperatureStatus == ZennelorTemperatureStatus.RampRun;
                // Degrees moved per tick: at 20 degrees per minute, 20 * 300 / 1000 / 60 = 0.1
                // degrees.
                var deltaTemp = this.RampRateInDegreesPerMinute * TimerIntervalInMilliseconds / 1000 / 60;
                var currentTemp = this.ActualTemperature;

                if (inHoldRunOrRampRun)
                {
                    // Move the ActualTemperature to the target temperature
                    if (Math.Abs(currentTemp - setPointTemperature) <= deltaTemp)
                    {
                        // Snapping to the setpoint when within one step prevents overshooting and
                        // oscillating around it.
                        this.ActualTemperature = setPointTemperature;
                    }
                    else
                    {
                        var deltaDirection = currentTemp < setPointTemperature ? deltaTemp : -deltaTemp;
                        var tmpActualTemperature = currentTemp + deltaDirection;
                        // Cooling never goes below the -240 degree floor.
                        this.ActualTemperature = tmpActualTemperature >= BaseTemperatureInCelsius ? tmpActualTemperature : BaseTemperatureInCelsius;
                    }

                    // Work out heater power
                    var direction = currentTemp < setPointTemperature ? 1 : -1;
                    var absHeaterPower = Math.Abs(this.HeaterPower);
                    // These heater checks use the temperature from before this tick's move.
                    if (Math.Abs(currentTemp - setPointTemperature) < 0.1)
                    {
                        // Reset the heater power, note this will cause the up and down PV oscillation on the chart
                        direction = setPointTemperature < MaxRampRateInDegreesPerMinute ? -1 : 1;
                        this.heaterPower = direction * BaseHeaterOutput + ((this.RandomNumber - 0.5) * 0.006);
                    }
                    else if (absHeaterPower > 0.16
                        && Math.Abs(currentTemp - setPointTemperature) < MaxRampRateInDegreesPerMinute * deltaTemp
                        && absHeaterPower > HeaterIncrement)
                    {
                        this.heaterPower = (absHeaterPower - HeaterIncrement) * direction;
                    }
                    else
                    {
                        this.heaterPower = (absHeaterPower + HeaterIncrement) * direction;
                    }

                    // Cap at 100%
                    if (this.heaterPower > 1.0 || this.heaterPower < -1.0)
                    {
                        // Clamps the power to ±1.0 in the direction of travel.
                        this.heaterPower = 1.0 * direction;
                    }
                }
                else if (this.TemperatureStatus != ZennelorTemperatureStatus.PercentPower)
                {
                    // If anything else than the Percent Power mode, set heater power to zero.
                    this.heaterPower = 0;
                }
            }
            finally
            {
                // Released in finally so an exception in one tick cannot block all later ticks.
                this.tickLock = false;
            }
        }
    }
}
