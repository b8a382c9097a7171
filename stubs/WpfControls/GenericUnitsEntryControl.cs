// Stand-in for the maker's WpfControls library: a number entry box, written from its callers.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.WpfControls
{
    /// <summary>
    /// A text box whose text is read as a number; text that is no number gives a null Value.
    /// </summary>
    public class GenericUnitsEntryControl : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(GenericUnitsEntryControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        private bool readingText;

        public GenericUnitsEntryControl()
        {
            TextBox = new TextBox { MinWidth = 80 };
            TextBox.TextChanged += TextBox_TextChanged;
            Content = TextBox;
        }

        public TextBox TextBox { get; }

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A value read from the text leaves the text as the user typed it.
            var control = (GenericUnitsEntryControl)d;
            if (!control.readingText)
            {
                control.TextBox.Text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            readingText = true;
            Value = double.TryParse(TextBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : null;
            readingText = false;
        }
    }
}
