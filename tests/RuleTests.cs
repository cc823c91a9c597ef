/*
 * Pins the rules the tool and the inspector share: which arm type keys are valid, how
 * DecideArmType and DecideWritesToDataHub accept or refuse what a package declares, and which
 * statuses turn the exit code to 1.
 */
using Misadex.IntegrationHub.ArmTool;
using Misadex.IntegrationHub.Data.Entities;
using Misadex.IntegrationHub.Data.Infrastructure;
using Misadex.IntegrationHub.Data.Services;
using Xunit;

namespace Misadex.IntegrationHub.ArmTool.Tests;

public class RuleTests
{
    [Fact]
    public void AnArmTypeKeyFollowsTheRuleAndADeclarationNeedsAName()
    {
        Assert.True(ArmTypeDeclaration.IsValidKey("example.arm-2"));
        // 64 characters is the longest key allowed; the 65-character one below fails.
        Assert.True(ArmTypeDeclaration.IsValidKey(new string('a', 64)));
        // "example.arm\n" fails because the pattern ends with \z, which allows no trailing
        // newline.
        foreach (var key in new[] { null, "", "Example.arm", "example..arm", ".example", "example-", "exämple", "example arm", "example.arm\n", new string('a', 65) })
            Assert.False(ArmTypeDeclaration.IsValidKey(key), key);

        // An upper-case key and a blank name each throw.
        Assert.Throws<DataRuleBrokenException>(() => ArmPackageInspector.DecideArmType("Example", "Example arm", null, null, null, "ExampleArm"));
        Assert.Throws<DataRuleBrokenException>(() => ArmPackageInspector.DecideArmType("example", " ", null, null, null, "ExampleArm"));
        // With the fourth argument null the fifth is used, trimmed; when both are given, the
        // fourth wins.
        Assert.Equal("Misadex", ArmPackageInspector.DecideArmType("example", "Example arm", null, null, " Misadex ", "ExampleArm")!.Author);
        Assert.Equal("Jo", ArmPackageInspector.DecideArmType("example", "Example arm", null, "Jo", "Misadex", "ExampleArm")!.Author);
    }

    [Fact]
    public void WritesToDataHubMustBeDeclaredWhereTheModelsKnowTheAttribute()
    {
        // Where the first argument is true the declaration is required; where it is false the
        // result is null.
        Assert.False(ArmPackageInspector.DecideWritesToDataHub(true, false, "ExampleConfig"));
        Assert.Null(ArmPackageInspector.DecideWritesToDataHub(false, null, "ExampleConfig"));
        Assert.Throws<DataRuleBrokenException>(() => ArmPackageInspector.DecideWritesToDataHub(true, null, "ExampleConfig"));
    }

    [Fact]
    public void ExitCodeCountsFailedAndWithStrictWarningButNeverSkipped()
    {
        Assert.Equal(0, ExitCode.For(["OK", "WARNING", "SKIPPED"], strict: false));
        Assert.Equal(1, ExitCode.For(["OK", "FAILED"], strict: false));
        Assert.Equal(1, ExitCode.For(["OK", "WARNING"], strict: true));
        Assert.Equal(0, ExitCode.For(["OK", "SKIPPED"], strict: true));
    }
}
