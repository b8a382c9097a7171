/*
 * Carries the starting setpoint into the dialog's view model; the ramp rate starts null and may be
 * set afterwards.
 */
namespace PrisaDex;

public class ChangeSetpointDialogParameters
{
	public ChangeSetpointDialogParameters(MLInfrastructure.Temperature setPointTemperature)
	{
		SetPointTemperature = setPointTemperature;
		RampRateInDegreesPerMinute = null;
	}

	public MLInfrastructure.Temperature SetPointTemperature { get; set; }

	public double? RampRateInDegreesPerMinute { get; set; }
}
