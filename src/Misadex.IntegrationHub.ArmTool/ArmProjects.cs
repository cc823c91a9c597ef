using System.Diagnostics;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Xml.Linq;

namespace Misadex.IntegrationHub.ArmTool;

/// <summary>
/// Finds the arms' projects and builds or publishes them with the dotnet CLI.
/// </summary>
internal static class ArmProjects
{
    /// <summary>
    /// The project of each folder below source whose Program.cs names ArmEntryPoint&lt;, ordered by name: kept where
    /// its name matches one of the filters (all where none is given) and none of the excludes.
    /// </summary>
    public static List<FileInfo> Find(string source, List<string> filters, List<string> excludes)
    {
        static bool matches(IEnumerable<string> wildcards, string name)
            => wildcards.Any(w => FileSystemName.MatchesSimpleExpression(w, name, ignoreCase: true));

        return Directory.EnumerateFiles(source, "Program.cs", SearchOption.AllDirectories)
            .Where(file => !Path.GetRelativePath(source, file).Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj"))
            .Where(file => File.ReadAllText(file).Contains("ArmEntryPoint<"))
            .Select(file => Directory.GetFiles(Path.GetDirectoryName(file)!, "*.csproj"))
            .Where(projects => projects.Length == 1)
            .Select(projects => new FileInfo(projects[0]))
            .Where(project => (filters.Count == 0 || matches(filters, Path.GetFileNameWithoutExtension(project.Name)))
                && !matches(excludes, Path.GetFileNameWithoutExtension(project.Name)))
            .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static async Task<bool> OptsOutAsync(FileInfo project)
    {
        var document = XDocument.Parse(await File.ReadAllTextAsync(project.FullName));
        return document.Descendants().Any(e => e.Name.LocalName == "MisadexArmPack" && e.Value.Trim().Equals("false", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Publishes the project framework-dependent for runtime, or portable where it is null, and zips what the publish
    /// wrote, its files at the zip's root.
    /// </summary>
    public static async Task PublishZipAsync(FileInfo project, string configuration, string? runtime, string publishDir, string zip)
    {
        await dotnetAsync(["publish", project.FullName, "-c", configuration, "-o", publishDir,
            .. runtime == null ? Array.Empty<string>() : ["-r", runtime, "--self-contained", "false"]]);
        File.Delete(zip);
        await ZipFile.CreateFromDirectoryAsync(publishDir, zip);
    }

    public static Task BuildAsync(FileInfo project, string configuration, string outputDir)
        => dotnetAsync(["build", project.FullName, "-c", configuration, "-o", outputDir]);

    /// <summary>
    /// Runs the dotnet CLI; a failure throws InvalidOperationException carrying its error lines.
    /// </summary>
    private static async Task dotnetAsync(string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode == 0) return;

        var lines = (await output + await error).Split('\n').Select(l => l.Trim()).Where(l => l.Contains("error", StringComparison.OrdinalIgnoreCase)).Distinct();
        throw new InvalidOperationException($"dotnet {arguments[0]} of {Path.GetFileName(arguments[1])} failed: {string.Join(" ", lines)}");
    }
}
