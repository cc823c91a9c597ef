namespace Misadex.IntegrationHub.ArmTool;

/// <summary>
/// The exit code of a run: 1 when an arm is FAILED, or with --strict WARNING; else 0. SKIPPED never counts.
/// </summary>
internal static class ExitCode
{
    public static int For(IEnumerable<string> statuses, bool strict)
        => statuses.Any(s => s == "FAILED" || (strict && s == "WARNING")) ? 1 : 0;
}
