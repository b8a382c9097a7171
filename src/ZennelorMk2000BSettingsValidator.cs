/*
 * Checks the three settle-condition settings against inclusive ranges with FluentValidation. The
 * settle band must be 0.005 to 10 degrees, the minimum assertion time 0 to 600 seconds and the
 * settle timeout 0 to 7200 seconds; a value outside its range yields that rule's message.
 */
using FluentValidation;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
  public class ZennelorMk2000BSettingsValidator : FluentValidator<ZennelorMk2000BSettings>
  {
    public ZennelorMk2000BSettingsValidator()
    {
      var settleBandRuleBuilder = RuleFor(s => s.SettleBandInDegrees);
      // Both ends are allowed, so 0.005 passes and 0.004 fails.
      settleBandRuleBuilder.InclusiveBetween(0.005, 10.0)
        .WithMessage("Settle band must be in the range of 0.005° to 10.0°.");

      var minimumAssertionTimeRuleBuilder = RuleFor(s => s.MinimumAssertionTimeInSeconds);
      minimumAssertionTimeRuleBuilder.InclusiveBetween(0.0, 600.0)
        .WithMessage($"Minimum assertion time must be 0s to {600.0}s (10 minutes).");

      var settleTimeoutRuleBuilder = RuleFor(s => s.SettleTimeoutInSeconds);
      settleTimeoutRuleBuilder.InclusiveBetween(0.0, 7200.0)
        .WithMessage($"Settle timeout must be 0s to {7200.0}s (2hr).");
    }
  }
}
