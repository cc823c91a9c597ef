/*
 * Packs and describes a copy of stubs/ once through Program.Main, then checks the zips, the
 * manifest and the printed output, and feeds PackageCheck hand-made zips to see what it refuses or
 * notes. PackedStubs is the shared class fixture, so its Root, Pack and Describe results are
 * shared by every test in ArmToolTests, and each test that writes a zip must pick a name of its
 * own under Root.
 */
using System.IO.Compression;
using System.Text.Json;
using Misadex.IntegrationHub.ArmTool;
using Xunit;

namespace Misadex.IntegrationHub.ArmTool.Tests;

/// <summary>
/// A copy of stubs/ under a temporary folder, packed and described once through Program.Main.
/// </summary>
public sealed class PackedStubs : IAsyncLifetime
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), $"misadex-arm-tests-{Guid.NewGuid():N}");

    public (int Code, string Output) Pack { get; private set; }

    public (int Code, string Output) Describe { get; private set; }

    public string PackedZip => Path.Combine(Root, "pack", "ExampleArm-1.2.0.0.zip");

    public string DescriptionZip => Path.Combine(Root, "describe", "example.arm.zip");

    public async Task InitializeAsync()
    {
        // Climbs from the test binaries' folder to the first parent holding misadex-arm.slnx, the
        // repository root.
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "misadex-arm.slnx"))) repository = Path.GetDirectoryName(repository)!;
        // The runs below get paths under Root, so they read the copy rather than the repository's
        // stubs.
        copy(Path.Combine(repository, "stubs"), Path.Combine(Root, "stubs"));

        Pack = await Run("pack", "--src", Path.Combine(Root, "stubs"), "--out", Path.Combine(Root, "pack"));
        Describe = await Run("describe", "--project", Path.Combine(Root, "stubs", "ExampleArm"), "--out", Path.Combine(Root, "describe"));
    }

    public Task DisposeAsync()
    {
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs the tool as its users do, with what it prints.
    /// </summary>
    public static async Task<(int Code, string Output)> Run(params string[] args)
    {
        // Both streams go to one writer, so Output holds errors and normal output in the order
        // printed; finally puts the real console back even when Main throws.
        var (output, error) = (Console.Out, Console.Error);
        var printed = new StringWriter();
        Console.SetOut(printed);
        Console.SetError(printed);
        try { return (await Program.Main(args), printed.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); }
    }

    private static void copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        // Skips bin and obj at every level, so built output from the repository is not carried
        // into the copy.
        foreach (var folder in Directory.GetDirectories(from).Where(d => Path.GetFileName(d) is not ("bin" or "obj")))
            copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }
}

public class ArmToolTests(PackedStubs stubs) : IClassFixture<PackedStubs>
{
    [Fact]
    public void PackZipsTheArmUnderItsVersionAndListsItInTheManifest()
    {
        Assert.Equal(0, stubs.Pack.Code);
        Assert.True(File.Exists(stubs.PackedZip));
        // Row 1 is the first row after row 0; its columns start with status, arm type key, version
        // and project name.
        Assert.StartsWith("\"OK\",\"example.arm\",\"1.2.0.0\",\"ExampleArm\"", File.ReadAllLines(Path.Combine(stubs.Root, "pack", "manifest.csv"))[1]);
    }

    [Fact]
    public async Task CheckReportsThePackedArmAndWritesWhatItReadAsJson()
    {
        var (code, output) = await PackedStubs.Run("check", stubs.PackedZip);
        Assert.Equal(0, code);
        // Either status is accepted: without --strict a WARNING still exits 0, since ExitCode.For
        // counts only FAILED.
        Assert.Matches(@"(OK|WARNING) +example\.arm +1\.2\.0\.0", output);

        (code, output) = await PackedStubs.Run("check", "--json", stubs.PackedZip);
        var package = JsonDocument.Parse(output).RootElement[0].GetProperty("package");
        Assert.Equal("example.arm", package.GetProperty("armType").GetProperty("key").GetString());
        // The fields follow ExampleConfig's property order.
        Assert.Equal(["SourceUrl", "OutputTopic", "BatchSize", "DryRun", "Mode"],
            package.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task DescribeZipsTheArmTypeWithItsMarkerAndNoExe()
    {
        Assert.Equal(0, stubs.Describe.Code);
        // Entry names are paths inside the zip; the description's files sit at its root, so they
        // appear bare.
        var names = entriesOf(stubs.DescriptionZip).Keys;
        Assert.Contains("armtype.json", names);
        Assert.Contains("ExampleArm.xml", names);
        Assert.DoesNotContain(names, n => n.EndsWith(".exe"));

        var (code, output) = await PackedStubs.Run("check", stubs.DescriptionZip);
        Assert.Equal(0, code);
        // The zip holds no .exe, so it is read as a description, and Upload names the Arm Types
        // list.
        Assert.Contains("Arm Types list", output);
    }

    [Fact]
    public async Task VersionPrintsTheToolsVersionAndWrongArgumentsPrintTheUsage()
    {
        var (code, output) = await PackedStubs.Run("--version");
        Assert.Equal((0, "misadex-arm 1.13.1"), (code, output.Trim()));

        (code, output) = await PackedStubs.Run("pack", "--bogus");
        // Wrong arguments exit 2, apart from the 1 that ExitCode gives for a FAILED arm.
        Assert.Equal(2, code);
        Assert.Contains("Unknown option '--bogus'.", output);
        Assert.Contains("misadex-arm check [--json]", output);
        Assert.Equal(2, (await PackedStubs.Run("describe")).Code);
    }

    [Fact]
    public async Task CheckRefusesWhatAnUploadWouldRefuse()
    {
        var description = entriesOf(stubs.DescriptionZip);
        var notZip = Path.Combine(stubs.Root, "text.zip");
        File.WriteAllText(notZip, "not a zip");
        // Each case builds a zip that one upload rule refuses; the last takes the good description
        // and blanks only the key in armtype.json.
        var cases = new (string Zip, string Refusal)[]
        {
            (notZip, "Central Directory"),
            (zip("two.zip", new() { ["a.exe"] = [], ["b.exe"] = [] }), "2 executables"),
            (zip("bare.zip", new() { ["Misadex.IntegrationHub.Models.dll"] = description["Misadex.IntegrationHub.Models.dll"] }), "no class in it carries [ArmType]"),
            (zip("unnamed.zip", new(description) { ["armtype.json"] = "{\"key\": \"\"}"u8.ToArray() }), "names no arm type"),
        };

        foreach (var (zip, refusal) in cases)
        {
            // All cases share one work folder; CheckAsync extracts each into its own Guid-named
            // subfolder.
            var result = await PackageCheck.CheckAsync(zip, Path.Combine(stubs.Root, "work"), strict: false);
            // Upload is empty whenever the result is not Accepted.
            Assert.Equal(("FAILED", false, ""), (result.Status, result.Accepted, result.Upload));
            Assert.Contains(refusal, result.Error);
        }
    }

    [Fact]
    public async Task AFieldWithoutDescriptionIsANoteThatStrictMakesAWarning()
    {
        var description = entriesOf(stubs.DescriptionZip);
        // Without the XML documentation every field loses its description, so all five
        // ExampleConfig properties yield a note.
        description.Remove("ExampleArm.xml");
        var undocumented = zip("undocumented.zip", description);

        var lenient = await PackageCheck.CheckAsync(undocumented, Path.Combine(stubs.Root, "work"), strict: false);
        Assert.Equal("OK", lenient.Status);
        Assert.Equal(5, lenient.Notes.Count);
        Assert.Contains("'SourceUrl'", lenient.Notes[0]);

        var strict = await PackageCheck.CheckAsync(undocumented, Path.Combine(stubs.Root, "work"), strict: true);
        // Strict moves the notes into Messages, which makes the status WARNING; Error stays null,
        // so the zip is still accepted.
        Assert.Equal(("WARNING", true), (strict.Status, strict.Accepted));
        Assert.Equal(lenient.Notes, strict.Messages);
        Assert.Empty(strict.Notes);
    }

    [Fact]
    public async Task PackFindsArmsByWildcardsAndSkipsOneThatOptsOut()
    {
        var source = Path.Combine(stubs.Root, "find");
        void project(string folder, string name, string program, string properties = "")
        {
            Directory.CreateDirectory(Path.Combine(source, folder));
            File.WriteAllText(Path.Combine(source, folder, "Program.cs"), program);
            File.WriteAllText(Path.Combine(source, folder, name + ".csproj"), $"<Project><PropertyGroup>{properties}</PropertyGroup></Project>");
        }
        const string arm = "return ArmEntryPoint<MyArm>.Run(args);";
        // Beta opts out through MisadexArmPack, Alpha/bin/Release lies under bin, and Tool's
        // Program.cs never names ArmEntryPoint<.
        project("Beta", "BetaArm", arm, "<MisadexArmPack>false</MisadexArmPack>");
        project("Alpha", "AlphaArm", arm);
        project("Alpha/bin/Release", "Published", arm);
        project("Tool", "Tool", "return 0;");

        string[] found(List<string> filters, List<string> excludes) => [.. ArmProjects.Find(source, filters, excludes).Select(p => p.Name)];
        Assert.Equal(["AlphaArm.csproj", "BetaArm.csproj"], found([], []));
        // Wildcards ignore case, so *ARM keeps both arms and b?ta* then drops BetaArm.
        Assert.Equal(["AlphaArm.csproj"], found(["*ARM"], ["b?ta*"]));

        // Only BetaArm matches, and it opts out, so nothing is zipped; its SKIPPED row leaves key
        // and version empty and does not make the exit code 1.
        var (code, output) = await PackedStubs.Run("pack", "--src", source, "--arm", "beta*", "--out", Path.Combine(stubs.Root, "skipped"));
        Assert.Equal(0, code);
        Assert.Contains("0 of 0 arms zipped", output);
        Assert.StartsWith("\"SKIPPED\",\"\",\"\",\"BetaArm\"", File.ReadAllLines(Path.Combine(stubs.Root, "skipped", "manifest.csv"))[1]);
    }

    private static Dictionary<string, byte[]> entriesOf(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        // ToDictionary throws where two entries share a full name.
        return archive.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var content = new MemoryStream();
            using (var stream = e.Open()) stream.CopyTo(content);
            return content.ToArray();
        });
    }

    private string zip(string name, Dictionary<string, byte[]> entries)
    {
        var path = Path.Combine(stubs.Root, name);
        // Create mode will not overwrite an existing file, so a name may be used only once per
        // fixture.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, content) in entries)
            using (var stream = archive.CreateEntry(entry).Open()) stream.Write(content);
        return path;
    }
}
