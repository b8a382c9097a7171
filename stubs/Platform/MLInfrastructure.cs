// Stand-in for the maker's PrisaDex.MLInfrastructure library: units, validation, models, logging
// and helpers, with only the members the module calls, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum TemperatureUnits
    {
        [Description("K")]
        Kelvin,

        [Description("°C")]
        Celsius,

        /// <summary>
        /// The same unit as <see cref="Celsius"/>.
        /// </summary>
        [Description("°C")]
        DegreesCelsius = Celsius,
    }

    public enum Category
    {
        Debug,
        Exception,
        Info,
        Warn,
    }

    public enum Priority
    {
        None,
        High,
        Medium,
        Low,
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public enum DataType
    {
        Float64,
        Float32,
        Int32,
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>
    /// The names a temperature controller accepts for its sensors and controls.
    /// </summary>
    public interface ITemperatureController
    {
        IReadOnlyCollection<string> TemperatureSensors { get; }

        IReadOnlyCollection<string> TemperatureControls { get; }
    }

    public enum TemperatureControlState
    {
        Unknown = 0,
        Off = 1,
        ControllerOff = 2,
        Ramping = 3,
        GOING_TO_TEMPERATURE = 4,
        Settling = 6,
        Settled = 7,
    }
}

namespace PrisaDex.MLInfrastructure
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    public class FluentValidator<T> : AbstractValidator<T>
    {
    }

    /// <summary>
    /// An immutable temperature; two temperatures are equal when their units and values are.
    /// </summary>
    public sealed class Temperature : IEquatable<Temperature>
    {
        private const double ZeroCelsiusInKelvin = 273.15;

        public Temperature(double? value, TemperatureUnits units)
        {
            Value = value;
            Units = units;
        }

        public double? Value { get; }

        public TemperatureUnits Units { get; }

        public static Temperature Celsius(double value) => new Temperature(value, TemperatureUnits.Celsius);

        public Temperature ConvertTo(TemperatureUnits units)
        {
            if (units == Units)
            {
                return this;
            }

            return new Temperature(units == TemperatureUnits.Kelvin ? Value + ZeroCelsiusInKelvin : Value - ZeroCelsiusInKelvin, units);
        }

        public bool Equals(Temperature other) => other != null && Units == other.Units && Value == other.Value;

        public override bool Equals(object obj) => Equals(obj as Temperature);

        public override int GetHashCode() => HashCode.Combine(Value, Units);

        public override string ToString() => $"{Value?.ToString(CultureInfo.InvariantCulture)} {Units.GetDescription()}";
    }

    public static class MathHelper
    {
        /// <summary>
        /// Equal within a relative tolerance of 1e-9 (absolute for values below 1).
        /// </summary>
        public static bool AreEqual(this double first, double second)
        {
            return Math.Abs(first - second) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(first), Math.Abs(second)));
        }
    }

    public static class EngineeringNotationWithUnitPrefix
    {
        /// <summary>
        /// Rounds to the significant digits and writes the exponent as a multiple of three, as
        /// E3 rather than a unit prefix such as k; no exponent is written for 1 to 999.
        /// </summary>
        public static string ToEngineeringNotationWithNoUnitPrefix(double value, int significantDigits)
        {
            if (value == 0)
            {
                return value.ToString("F" + Math.Max(significantDigits - 1, 0), CultureInfo.InvariantCulture);
            }

            var scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) - significantDigits + 1);
            var rounded = Math.Round(value / scale) * scale;
            var exponent = (int)Math.Floor(Math.Log10(Math.Abs(rounded)));
            var engineeringExponent = 3 * (int)Math.Floor(exponent / 3.0);
            var decimals = Math.Max(significantDigits - 1 - (exponent - engineeringExponent), 0);
            var mantissa = (rounded / Math.Pow(10, engineeringExponent)).ToString("F" + decimals, CultureInfo.InvariantCulture);
            return engineeringExponent == 0 ? mantissa : $"{mantissa}E{engineeringExponent}";
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The member's [Description], else its name.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttributes(typeof(DescriptionAttribute), false).Cast<DescriptionAttribute>()
                .FirstOrDefault()?.Description ?? name;
        }

        /// <summary>
        /// Reads an instrument reply as an enum member, by number or by name.
        /// </summary>
        public static T FromScpi<T>(this string reply)
            where T : struct, Enum
        {
            var text = reply.Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                return (T)Enum.ToObject(typeof(T), number);
            }

            return Enum.Parse<T>(text, true);
        }
    }

    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Cancels; does nothing for a missing or disposed source.
        /// </summary>
        public static void SafeCancel(this CancellationTokenSource source)
        {
            try
            {
                source?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public static class WeakEventExtensions
    {
        /// <summary>
        /// Subscribes without keeping the handler's target alive; once the target is collected,
        /// the next event unsubscribes.
        /// </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            var target = new WeakReference(handler.Target);
            var method = handler.Method;
            PropertyChangedEventHandler forwarder = null;
            forwarder = (sender, e) =>
            {
                var subscriber = target.Target;
                if (subscriber == null)
                {
                    source.PropertyChanged -= forwarder;
                    return;
                }

                method.Invoke(subscriber, new[] { sender, e });
            };
            source.PropertyChanged += forwarder;
        }
    }

    public static class LoggerFacadeExtensions
    {
        public static void Log(this ILoggerFacade logger, string message, Category category)
        {
            logger.Log(message, category, Priority.None);
        }
    }

    public static class TemperatureControllerExtensions
    {
        public static void ThrowIfSensorNameNotValid(this ITemperatureController controller, string sensorName)
        {
            if (!controller.TemperatureSensors.Contains(sensorName))
            {
                throw new ArgumentException($"Unknown temperature sensor \"{sensorName}\".", nameof(sensorName));
            }
        }

        public static void ThrowIfControlNameNotValid(this ITemperatureController controller, string controlName)
        {
            if (!controller.TemperatureControls.Contains(controlName))
            {
                throw new ArgumentException($"Unknown temperature control \"{controlName}\".", nameof(controlName));
            }
        }
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    /// <summary>
    /// A bindable model that keeps the errors of its last validation for the view.
    /// </summary>
    public abstract class ModelBase : BindableBase, INotifyDataErrorInfo
    {
        private Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        public bool HasErrors => errors.Count > 0;

        public IEnumerable GetErrors(string propertyName)
        {
            return errors.TryGetValue(propertyName ?? string.Empty, out var messages) ? messages : Enumerable.Empty<string>();
        }

        /// <summary>
        /// Runs <see cref="Validate"/>, keeps its errors by property and raises ErrorsChanged for
        /// each property whose errors changed. No result counts as no errors.
        /// </summary>
        public void ValidateModel()
        {
            var failures = Validate()?.Errors ?? new List<ValidationFailure>();
            var newErrors = failures.GroupBy(failure => failure.PropertyName)
                .ToDictionary(group => group.Key, group => group.Select(failure => failure.ErrorMessage).ToList());
            var changed = errors.Keys.Union(newErrors.Keys)
                .Where(name => !errors.TryGetValue(name, out var before) || !newErrors.TryGetValue(name, out var after) ||
                               !before.SequenceEqual(after))
                .ToList();
            errors = newErrors;
            foreach (var name in changed)
            {
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(name));
            }
        }

        protected virtual ValidationResult Validate() => null;
    }
}

namespace PrisaDex.MLInfrastructure.Log
{
    /// <summary>
    /// The host's logger: one line an entry on the console.
    /// </summary>
    public class TextLogger : ILoggerFacade
    {
        private readonly TextWriter writer = Console.Out;

        public void Log(string message, Category category, Priority priority)
        {
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {category}: {message}");
        }
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    public static class ContainerProviderExtensions
    {
        /// <summary>
        /// Registers a factory that builds <typeparamref name="T"/> on each resolve; the provider
        /// is the registry too.
        /// </summary>
        public static void RegisterCustomFactory<T>(this IContainerProvider containerProvider, Func<T> factory)
        {
            ((IContainerRegistry)containerProvider).RegisterFactory(typeof(T), () => factory());
        }
    }

    public static class NavigationUtility
    {
        /// <summary>
        /// Reports a navigation that did not succeed.
        /// </summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Result != true)
            {
                Trace.TraceError($"Navigation failed: {result.Error}");
            }
        }
    }
}
