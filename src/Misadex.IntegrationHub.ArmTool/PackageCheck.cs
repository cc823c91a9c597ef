using System.IO.Compression;
using Misadex.IntegrationHub.Data.Infrastructure;
using Misadex.IntegrationHub.Data.Services;

namespace Misadex.IntegrationHub.ArmTool;

/// <summary>
/// Checks a zip as an upload would: extracted and read by the inspector, a description where it holds no .exe.
/// </summary>
internal static class PackageCheck
{
    public static async Task<PackageCheckResult> CheckAsync(string zip, string work, bool strict)
    {
        // Each zip gets a folder of its own, since check and pack hand every zip the same work folder.
        var folder = Path.Combine(work, Guid.NewGuid().ToString("N"));
        try
        {
            await ZipFile.ExtractToDirectoryAsync(zip, folder);
            var inspector = new ArmPackageInspector();
            var package = ArmPackageInspector.IsDescription(folder) ? inspector.Describe(folder) : inspector.Inspect(folder);
            var undescribed = package.Fields.Where(f => f.Description.Length == 0)
                .Select(f => $"The field '{f.Name}' has no description.").ToList();
            return new(zip, null, [.. package.Warnings, .. strict ? undescribed : []], strict ? [] : undescribed, package);
        }
        catch (Exception error) when (error is DataRuleBrokenException or InvalidDataException or IOException)
        {
            return new(zip, error.Message, [error.Message], [], null);
        }
    }
}
