using System.IO.Compression;
using Misadex.IntegrationHub.Data.Services;

namespace Misadex.IntegrationHub.ArmTool;

/// <summary>
/// Zips the description of each arm type a build declares, one zip per [ArmType], each naming its key in its marker.
/// </summary>
internal static class DescriptionZips
{
    public static async Task<List<DescriptionZip>> WriteAsync(string build, string? arm, string name, string outputDir, string work, bool strict)
    {
        var inspector = new ArmPackageInspector();
        var keys = inspector.DescribedArmTypeKeys(build);
        if (keys.Count == 0 || (arm != null && !keys.Contains(arm)))
            throw new InvalidOperationException((keys.Count == 0 ? $"{name} holds no [ArmType]" : $"{name} holds the arm types {string.Join(", ", keys)}")
                + (arm != null ? $", not '{arm}'." : "."));

        Directory.CreateDirectory(outputDir);
        var zips = new List<DescriptionZip>();
        foreach (var key in keys.Where(k => arm == null || k == arm))
        {
            var folder = Path.Combine(work, "describe", key);
            Directory.CreateDirectory(folder);
            foreach (var file in inspector.DescriptionFiles(build, key))
                file.CopyTo(Path.Combine(folder, file.Name));
            ArmPackageInspector.WriteDescriptionMarker(folder, key);

            var zip = Path.Combine(outputDir, key + ".zip");
            File.Delete(zip);
            await ZipFile.CreateFromDirectoryAsync(folder, zip);
            zips.Add(new(key, await PackageCheck.CheckAsync(zip, Path.Combine(work, "check"), strict)));
        }
        return zips;
    }
}

/// <summary>
/// One arm type's description zip and its check.
/// </summary>
internal record DescriptionZip(string? ArmTypeKey, PackageCheckResult Check);
