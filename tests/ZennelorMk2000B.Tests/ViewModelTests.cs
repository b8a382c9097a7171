/*
 * Checks the setpoint dialog's validation and results. Also checks that a settings object passed
 * through ShowProperties reaches the settings view model, which edits and validates that same
 * instance.
 */
using System.Linq;
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Xunit;

namespace PrisaDex.Tests;

public class ViewModelTests
{
    [Fact]
    public void ChangeSetpointDialogEnablesOkOnlyWithASetPointAndReturnsItsChoice()
    {
        var driver = new Host().CreateDriver(true);
        driver.Connected = true;
        // The dialog starts from the simulated driver's set point with a rate of 5, so it opens
        // valid and OK is enabled.
        var viewModel = new ChangeSetpointDialogViewModel(
            new ChangeSetpointDialogParameters(driver.SetPointTemperature) { RampRateInDegreesPerMinute = 5 },
            new UserPreferences { PreferredTemperatureDigits = 4, PreferredTemperatureUnits = TemperatureUnits.Celsius });
        Assert.Equal(5, viewModel.RampRateInDegreesPerMinute);
        Assert.False(viewModel.HasErrors);
        Assert.True(viewModel.OkCommand.CanExecute());
        var raised = 0;
        // Counting CanExecuteChanged shows it is raised once for each set-point change: once for
        // null and once for 30.
        viewModel.OkCommand.CanExecuteChanged += (sender, e) => raised++;

        viewModel.SetPointTemperature = null;

        Assert.True(viewModel.HasErrors);
        // A null set point gives exactly this one error under the SetPointTemperature property.
        Assert.Equal(new[] { "A Setpoint value must be defined." },
            viewModel.GetErrors(nameof(ChangeSetpointDialogViewModel.SetPointTemperature)).Cast<string>());
        Assert.Equal(1, raised);
        Assert.False(viewModel.OkCommand.CanExecute());

        viewModel.SetPointTemperature = Temperature.Celsius(30);

        Assert.Equal(2, raised);
        Assert.True(viewModel.OkCommand.CanExecute());
        // OK sets DialogResult to true, and Cancel then sets it to false.
        viewModel.OkCommand.Execute();
        Assert.True(viewModel.DialogResult);
        viewModel.CancelCommand.Execute();
        Assert.False(viewModel.DialogResult);
    }

    [Fact]
    public void ShowPropertiesNavigatesTheSettingsTabWhichThenEditsAndValidatesThoseSettings()
    {
        var settings = new ZennelorMk2000BSettings();
        var regionManager = new RecordingRegionManager();

        settings.ShowProperties(regionManager, settings);

        var request = Assert.Single(regionManager.Requests);
        Assert.Equal("DeviceSettingsTabRegion", request.Region);
        Assert.Equal(nameof(ZennelorMk2000BSettingsView), request.Source);
        // The settings reach the tab region under the DeviceSettings key as the very same object.
        Assert.Same(settings, request.Parameters["DeviceSettings"]);

        ContainerLocator.Container = new Host().Container;
        var viewModel = new ZennelorMk2000BSettingsViewModel(new EventAggregator(), new GlobalExecutionService());
        // Navigating with the recorded parameters hands the view model that same settings object
        // as its Model.
        viewModel.OnNavigatedTo(new NavigationContext(request.Parameters));
        Assert.Same(settings, viewModel.Model);

        // A band of 20 is above the validator's maximum of 10, so the settings report errors,
        // while 1 is in range and clears them.
        viewModel.SettleBandInDegrees = 20;
        Assert.Equal(20, settings.SettleBandInDegrees);
        Assert.True(settings.HasErrors);
        viewModel.SettleBandInDegrees = 1;
        Assert.False(settings.HasErrors);
    }
}
