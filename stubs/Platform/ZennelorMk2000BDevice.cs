// Stand-in for the device: a Zennelor mk2000B temperature controller on its port. It answers the
// SCPI commands the driver sends from a small state of its own; it is not the instrument's firmware.
using System;
using System.Globalization;
using MCSPlatformCommon.Communicators;

namespace MCSPlatformCommon.Devices
{
    /// <summary>
    /// Temperatures in °C and power from -1 to 1; the temperature moves a step toward the set point
    /// on each TEMPerature:RTINformation? while holding or ramping.
    /// </summary>
    public class ZennelorMk2000BDevice : IScpiCommunicator
    {
        private const double MinimumTemperature = -190.0;
        private const double MaximumTemperature = 400.0;
        private const double HoldRateInDegreesPerMinute = 20.0;

        /// <summary>
        /// The refresh period the driver asks TEMPerature:RTINformation? at, in minutes.
        /// </summary>
        private const double StepInMinutes = 0.333 / 60;

        private readonly object gate = new object();
        private Status status = Status.Stop;
        private double temperature = 20.0;
        private double setPoint = 20.0;
        private double rampRate = HoldRateInDegreesPerMinute;
        private double power;

        /// <summary>
        /// The numbers TEMPerature:STATus? answers with.
        /// </summary>
        private enum Status
        {
            Stop = 0,
            HoldRun = 1,
            RampRun = 2,
            PercentPower = 5,
        }

        private bool Controlling => status == Status.HoldRun || status == Status.RampRun;

        public string Query(string command)
        {
            lock (gate)
            {
                switch (command)
                {
                    case "TEMPerature:CTEMperature?":
                        return Format(temperature);
                    case "TEMPerature:MTEMperature?":
                        return Format(MonitorTemperature);
                    case "TEMPerature:PTEMperature?":
                        return Format(ProtectionTemperature);
                    case "TEMPerature:SPOint?":
                        return Format(setPoint);
                    case "TEMPerature:POWer?":
                        return Format(power);
                    case "TEMPerature:STATus?":
                        return Format((int)status);
                    case "TEMPerature:ERRor?":
                        return "0";
                    case "TEMPerature:RANGe?":
                        return $"{Format(MinimumTemperature)},{Format(MaximumTemperature)}";
                    case "TEMPerature:RTINformation?":
                        Step();
                        // Fields, split on ':' and ',': name, error, primary, monitor, protection,
                        // set point, ramp rate, power, status.
                        return $"RTI:0:{Format(temperature)},{Format(MonitorTemperature)},{Format(ProtectionTemperature)}," +
                               $"{Format(setPoint)},{Format(rampRate)},{Format(power)},{Format((int)status)}";
                    default:
                        throw new InstrumentCommunicationException(nameof(ZennelorMk2000BDevice), $"Unknown query \"{command}\".");
                }
            }
        }

        public void Write(string command)
        {
            var parts = command.Split(' ', 2);
            var arguments = parts.Length > 1 ? Array.ConvertAll(parts[1].Split(','), Parse) : Array.Empty<double>();
            lock (gate)
            {
                switch (parts[0])
                {
                    case "TEMPerature:HOLD":
                        setPoint = arguments[0];
                        rampRate = HoldRateInDegreesPerMinute;
                        status = Status.HoldRun;
                        break;
                    case "TEMPerature:RAMP":
                        setPoint = arguments[0];
                        rampRate = arguments[1];
                        status = Status.RampRun;
                        break;
                    case "TEMPerature:STOP":
                        status = Status.Stop;
                        power = 0;
                        break;
                    case "TEMPerature:RPP":
                        power = arguments[0];
                        status = Status.PercentPower;
                        break;
                    default:
                        throw new InstrumentCommunicationException(nameof(ZennelorMk2000BDevice), $"Unknown command \"{command}\".");
                }
            }
        }

        private double MonitorTemperature => temperature + 0.5;

        private double ProtectionTemperature => 21.0;

        private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);

        private static double Parse(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>
        /// One refresh period toward the set point at the ramp rate; the power follows the distance.
        /// </summary>
        private void Step()
        {
            if (!Controlling)
            {
                return;
            }

            var step = rampRate * StepInMinutes;
            var distance = setPoint - temperature;
            temperature = Math.Abs(distance) <= step ? setPoint : temperature + Math.Sign(distance) * step;
            power = Math.Clamp((setPoint - temperature) / 10.0, -1.0, 1.0);
        }
    }
}
