/*
 * Declares the dialog's only validation rule: the setpoint temperature must not be empty, and this
 * message is reported when it is.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex;

public class ChangeSetpointDialogViewModelValidator : FluentValidator<ChangeSetpointDialogViewModel>
{
    public ChangeSetpointDialogViewModelValidator()
    {
        BuildRules();
    }

    private void BuildRules()
    {
        RuleFor(vm => vm.SetPointTemperature)
            .NotEmpty()
            .WithMessage("A Setpoint value must be defined.");
    }
}
