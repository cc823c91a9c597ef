using Misadex.IntegrationHub.Models.ArmImplementation;

namespace ExampleArm;

/// <summary>
/// Copies records from a source to a topic at each period.
/// </summary>
[ArmType("example.arm", Name = "Example arm", Description = "Copies records from a source to a topic.")]
public class ExampleArm : PeriodicArmBase<ExampleConfig>
{
}
