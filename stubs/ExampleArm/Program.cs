// An example arm, as a user writes one, for misadex-arm's README and tests.
using Misadex.IntegrationHub.Models.ArmImplementation;

return ArmEntryPoint<ExampleArm.ExampleArm>.Run(args);
