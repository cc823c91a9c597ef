using Misadex.IntegrationHub.Data.Entities;

namespace Misadex.IntegrationHub.ArmTool;

/// <summary>
/// What a check of one zip, made as an upload would make it, found: the error that refuses it, else the package read and its
/// warnings; Notes leave the status alone.
/// </summary>
internal record PackageCheckResult(string Zip, string? Error, List<string> Messages, List<string> Notes, ArmPackageInfo? Package)
{
    public string Status => Error != null ? "FAILED" : Messages.Count > 0 ? "WARNING" : "OK";

    public bool Accepted => Error == null && Package != null;

    public string Key => Package?.ArmType?.Key ?? "";

    /// <summary>
    /// Where in Hub.Management the zip is dropped.
    /// </summary>
    public string Upload => !Accepted ? "" : Package!.DescribesExternalArmType ? "Arm Types list" : "Packages of its arm type";
}
