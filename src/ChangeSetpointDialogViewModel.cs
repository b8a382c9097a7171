/*
 * Backs the setpoint dialog by holding the edited temperature and an optional ramp rate, and
 * revalidates whenever either one changes. OK is enabled only while validation reports no errors.
 * Ok and Cancel finish by setting DialogResult, which the window watches in order to close. Bounds
 * and the preferred digit count are exposed for the view to bind.
 */
using MCSPlatformCommon.Interfaces;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Models;
using Prism.Commands;

namespace PrisaDex;

public class ChangeSetpointDialogViewModel : ModelBase
{
    private const string TitleText = "Edit Setpoint";
    private const double MaximumTemperatureInDegreesCelsius = 400d;
    /// <summary>
    /// Absolute zero in Celsius, exposed as MinimumTemperature.
    /// </summary>
    private const double MinimumTemperatureInDegreesCelsius = -273.15;
    private const double MaximumRampRateInDegreesCelsiusPerMinute = 20.0;
    private const double MinimumRampRateInDegreesCelsiusPerMinute = 0.1;

    private readonly ChangeSetpointDialogViewModelValidator validator;
    private readonly IUserPreferences userPreferences;
    private bool? dialogResult;
    private MLInfrastructure.Temperature setPointTemperature;
    private double? rampRateInDegreesPerMinute;

    public ChangeSetpointDialogViewModel(ChangeSetpointDialogParameters parameters, IUserPreferences userPreferences)
    {
        // The validator and commands must exist before the properties below are assigned, because
        // those setters run validation and the ErrorsChanged handler calls OkCommand.
        validator = new ChangeSetpointDialogViewModelValidator();

        OkCommand = new DelegateCommand(Ok, CanOk);
        CancelCommand = new DelegateCommand(Cancel);
        // OK's enabled state follows each validation.
        ErrorsChanged += (sender, e) => OkCommand.RaiseCanExecuteChanged();

        SetPointTemperature = parameters.SetPointTemperature;
        RampRateInDegreesPerMinute = parameters.RampRateInDegreesPerMinute;

        this.userPreferences = userPreferences;
    }

    public DelegateCommand OkCommand { get; }

    public DelegateCommand CancelCommand { get; }

    public static string Title => TitleText;

    /// <summary>
    /// Each read builds a new Temperature in Celsius from the constant.
    /// </summary>
    public MLInfrastructure.Temperature MaximumTemperature => new(MaximumTemperatureInDegreesCelsius,
        TemperatureUnits.DegreesCelsius);

    public MLInfrastructure.Temperature MinimumTemperature => new(MinimumTemperatureInDegreesCelsius,
        TemperatureUnits.DegreesCelsius);

    /// <summary>
    /// The ramp limits are only exposed here; the validator does not check the ramp rate against
    /// them.
    /// </summary>
    public double MaximumRampRate => MaximumRampRateInDegreesCelsiusPerMinute;

    public double MinimumRampRate => MinimumRampRateInDegreesCelsiusPerMinute;

    public int PreferredTemperatureDigits => userPreferences.PreferredTemperatureDigits;

    public MLInfrastructure.Temperature SetPointTemperature
    {
        get => setPointTemperature;
        set
        {
            if (SetProperty(ref setPointTemperature, value)) ValidateModel();
        }
    }

    public double? RampRateInDegreesPerMinute
    {
        get => rampRateInDegreesPerMinute;
        set
        {
            if (SetProperty(ref rampRateInDegreesPerMinute, value)) ValidateModel();
        }
    }

    public bool? DialogResult
    {
        get => dialogResult;
        // Only Ok and Cancel set this, and the change notification is what lets the window close.
        set => SetProperty(ref dialogResult, value);
    }

    private bool CanOk()
    {
        // Re-queried whenever ErrorsChanged raises CanExecuteChanged on OkCommand.
        return !HasErrors;
    }

    private void Ok()
    {
        DialogResult = true;
    }

    private void Cancel()
    {
        DialogResult = false;
    }

    protected override FluentValidation.Results.ValidationResult Validate()
    {
        return validator.Validate(this);
    }
}
