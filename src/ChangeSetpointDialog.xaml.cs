/*
 * Code-behind for the setpoint dialog: it uses the view model as its data context and copies the
 * view model's DialogResult onto the window. It also selects all text when a box gains focus, so
 * typing replaces the value.
 */
using System;
using System.Windows;

namespace PrisaDex;

public partial class ChangeSetpointDialog
{
    public ChangeSetpointDialog(ChangeSetpointDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // The window closes, and ShowDialog returns, when the view model sets its DialogResult.
        viewModel.PropertyChanged += (sender, e) =>
        {
            if (e.PropertyName == nameof(ChangeSetpointDialogViewModel.DialogResult))
                DialogResult = viewModel.DialogResult;
        };
    }
    
    private void SetPointTemperature_OnGotFocus(object sender, RoutedEventArgs e)
    {
        SetPointTemperature.TemperatureTextBox.SelectAll();
    }

    private void RampRate_OnGotFocus(object sender, RoutedEventArgs e)
    {
        RampRate.TextBox.SelectAll();
    }

    private void ChangeSetpointDialog_OnActivated(object sender, EventArgs e)
    {
        // Activated fires on every activation, not only the first, so returning to the window
        // moves focus back to the temperature box.
        SetPointTemperature.TemperatureTextBox.Focus();
    }
}
