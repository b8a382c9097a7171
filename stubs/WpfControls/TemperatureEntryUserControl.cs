// Stand-in for the maker's WpfControls library: a temperature entry box, written from its callers.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.WpfControls
{
    /// <summary>
    /// A temperature entry whose text is read and shown in °C.
    /// </summary>
    public class TemperatureEntryUserControl : UserControl
    {
        public static readonly DependencyProperty TemperatureProperty = DependencyProperty.Register(
            nameof(Temperature), typeof(Temperature), typeof(TemperatureEntryUserControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTemperatureChanged));

        private readonly GenericUnitsEntryControl entry = new GenericUnitsEntryControl();

        public TemperatureEntryUserControl()
        {
            Content = new DockPanel { Children = { entry, new TextBlock { Text = " °C" } } };
            DependencyPropertyDescriptor.FromProperty(GenericUnitsEntryControl.ValueProperty, typeof(GenericUnitsEntryControl))
                .AddValueChanged(entry, (sender, e) => Temperature = entry.Value.HasValue ? Temperature.Celsius(entry.Value.Value) : null);
        }

        public TextBox TemperatureTextBox => entry.TextBox;

        public Temperature Temperature
        {
            get => (Temperature)GetValue(TemperatureProperty);
            set => SetValue(TemperatureProperty, value);
        }

        private static void OnTemperatureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TemperatureEntryUserControl)d).entry.Value = ((Temperature)e.NewValue)?.ConvertTo(TemperatureUnits.Celsius).Value;
        }
    }
}
