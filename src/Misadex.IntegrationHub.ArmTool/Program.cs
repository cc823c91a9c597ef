/*
 * Packs arm projects into zips, checks existing zips, or builds description zips for arm types,
 * then prints a result table and returns an exit code. Main sends the first argument to pack,
 * check or describe. Each of these parses its own options and works in a fresh temp folder that a
 * finally block deletes. Each turns its results into ManifestRow values that report prints and
 * ExitCode.For scores. pack also has ArmProjects publish each project and PackageCheck inspect the
 * zip, then keeps or deletes the zip and writes manifest.csv. Any ArgumentException that escapes a
 * command becomes exit code 2 with the usage text.
 */
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Misadex.IntegrationHub.Data.Entities;
using Misadex.IntegrationHub.Data.Infrastructure;

namespace Misadex.IntegrationHub.ArmTool;

internal class Program
{
    /// <summary>
    /// Used only by check --json: indented camelCase output, enums written by name, and relaxed
    /// escaping so non-ASCII text stays readable.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string usage = """
        misadex-arm pack  [--src <dir>] [--arm <wildcard>]... [--exclude <wildcard>]... [--out <dir>]
                      [--configuration <name>] [--runtime <rid> | --portable] [--strict]
        misadex-arm check [--json] [--strict] <zip>...
        misadex-arm describe --project <csproj or dir> [--arm <key>] [--out <dir>] [--configuration <name>] [--strict]
        misadex-arm --version

        pack   Finds the arms below --src (default: ./src, else .) by ArmEntryPoint<TArm> in Program.cs, publishes each
               framework-dependent for win-x64 (Release), zips it and checks it as an upload would. Zips and
               manifest.csv go to --out (default: ./artifacts/arms/<yyyyMMdd-HHmmss>). A zip an upload would refuse
               is not kept.
               A project with <MisadexArmPack>false</MisadexArmPack> is not packed and is listed as SKIPPED.
        check  Checks existing zips. --json writes what the inspector read, as JSON.
        describe
               Builds an application that runs external arms and zips the description of each arm type: the assembly
               whose configuration class carries [ArmType], what that class needs, their XML documentation, an
               armtype.json naming the arm type, and no .exe. One zip per [ArmType] in the build; --arm <key>
               describes just that one. Dropped on the Arm Types list, a zip creates its external arm type or brings
               its fields up to date. They go to --out (default: ./artifacts/arms/<yyyyMMdd-HHmmss>).

        Each arm is OK, WARNING (accepted, but there is something to act on), FAILED (an upload refuses it) or
        SKIPPED. A field without a description is a NOTE and leaves the status alone; --strict makes it a WARNING.

        Exit code: 0 when no arm is FAILED, 1 when one is - or, with --strict, when one is WARNING - and 2 when the
        arguments are wrong. SKIPPED never counts.
        """;

    /// <summary>
    /// Takes the informational version and cuts any build metadata after '+', so "1.4.0+abc123"
    /// becomes "1.4.0". Falls back to the assembly version, then to "unknown". It appears in the
    /// pack summary, the --version output and every manifest row.
    /// </summary>
    private static string ToolVersion
    {
        get
        {
            var informational = typeof(Program).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion.Split('+')[0];
            return informational ?? (typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown");
        }
    }

    internal static async Task<int> Main(string[] args)
    {
        try
        {
            // With no arguments FirstOrDefault yields null, which falls to usageError and exit
            // code 2. args[1..] hands each command only the words after its name.
            return args.FirstOrDefault() switch
            {
                "pack" => await pack(args[1..]),
                "check" => await check(args[1..]),
                "describe" => await describe(args[1..]),
                "--version" => printVersion(),
                _ => usageError(null)
            };
        }
        catch (ArgumentException error)
        {
            // This catches option errors, a bad describe --project path, and any other
            // ArgumentException raised below a command.
            return usageError(error.Message);
        }
    }

    private static int printVersion()
    {
        Console.WriteLine($"misadex-arm {ToolVersion}");
        return 0;
    }

    private static int usageError(string? message)
    {
        if (message != null) Console.Error.WriteLine(message);
        Console.Error.WriteLine(usage);
        return 2;
    }

    /// <summary>
    /// For each project found: skip it on opt-out, publish and zip it, check the zip, then either
    /// rename it with its version or delete it. A manifest row is recorded whatever the outcome.
    /// </summary>
    private static async Task<int> pack(string[] args)
    {
        var filters = new List<string>();
        var excludes = new List<string>();
        string? source = null, outputDir = null;
        string configuration = "Release", runtime = "win-x64";
        var strict = false;
        // Options are read left to right, so for repeated single-value options, and for --runtime
        // against --portable, the last one wins.
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--src": source = value(args, ref i); break;
                case "--arm": filters.Add(value(args, ref i)); break;
                case "--exclude": excludes.Add(value(args, ref i)); break;
                case "--out": outputDir = value(args, ref i); break;
                case "--configuration": configuration = value(args, ref i); break;
                case "--runtime": runtime = value(args, ref i); break;
                // The null runtime is handed on to PublishZipAsync as is.
                case "--portable": runtime = null!; break;
                case "--strict": strict = true; break;
                default: throw new ArgumentException($"Unknown option '{args[i]}'.");
            }

        source ??= Directory.Exists("src") ? "src" : ".";
        outputDir ??= Path.Combine("artifacts", "arms", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // Paths become absolute only after the defaults are applied, so relative values resolve
        // against the current directory.
        source = Path.GetFullPath(source);
        outputDir = Path.GetFullPath(outputDir);

        var projects = ArmProjects.Find(source, filters, excludes);
        // Finding nothing exits with 1 before the output folder is created.
        if (projects.Count == 0)
        {
            Console.Error.WriteLine($"No arm found below {source}" + (filters.Count > 0 ? $" matching {string.Join(", ", filters)}" : "") + ".");
            return 1;
        }

        Directory.CreateDirectory(outputDir);
        var work = Path.Combine(Path.GetTempPath(), $"misadex-arm-{Guid.NewGuid():N}");
        var rows = new List<ManifestRow>();
        try
        {
            foreach (var project in projects)
            {
                var name = Path.GetFileNameWithoutExtension(project.Name);
                if (await ArmProjects.OptsOutAsync(project))
                {
                    Console.WriteLine($"Skipping {name}: MisadexArmPack is false in its project");
                    rows.Add(new("SKIPPED", "", "", name, "", "", "MisadexArmPack is false in the project", ""));
                    continue;
                }
                Console.WriteLine($"Publishing {name}");
                var zip = Path.Combine(outputDir, name + ".zip");

                // Only InvalidOperationException becomes a FAILED row. Any other exception leaves
                // the loop, though the finally block still removes the temp folder.
                try { await ArmProjects.PublishZipAsync(project, configuration, runtime, Path.Combine(work, "publish", name), zip); }
                catch (InvalidOperationException error) { rows.Add(new("FAILED", "", "", name, "", "", error.Message, "")); continue; }

                // Every project's check reuses the same work/check folder.
                var result = await PackageCheck.CheckAsync(zip, Path.Combine(work, "check"), strict);
                string kept;
                if (result.Accepted)
                {
                    // An accepted zip is renamed with its package version, e.g. Foo.zip to
                    // Foo-1.2.0.zip. Any earlier zip of that name in the output folder is
                    // replaced.
                    kept = Path.Combine(outputDir, $"{name}-{result.Package!.Version}.zip");
                    File.Move(zip, kept, overwrite: true);
                }
                else
                {
                    // A refused zip is removed, so the output folder holds only zips an upload
                    // accepts, and the row's Zip column stays empty.
                    File.Delete(zip);
                    kept = "";
                }
                rows.Add(new(result.Status, result.Key, result.Package?.Version.ToString() ?? "", name, kept, result.Upload, string.Join("; ", result.Messages), string.Join("; ", result.Notes)));
            }
        }
        finally { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }

        writeManifest(Path.Combine(outputDir, "manifest.csv"), rows);
        report(rows);
        // SKIPPED rows are not counted as packed. For example, 5 rows with 1 skipped and 1 failed
        // print "3 of 4 arms zipped".
        var failed = rows.Count(r => r.Status == "FAILED");
        var skipped = rows.Count(r => r.Status == "SKIPPED");
        var packed = rows.Count - skipped;
        Console.WriteLine($"{packed - failed} of {packed} arms zipped to {outputDir}" +
            (skipped > 0 ? $", {skipped} skipped" : "") + $" (checked by misadex-arm {ToolVersion})");
        return ExitCode.For(rows.Select(r => r.Status), strict);
    }

    private static async Task<int> check(string[] args)
    {
        // Flags may appear anywhere among the arguments. All the other words are taken as zip
        // paths, and a leftover word starting with "--" is rejected as an unknown option.
        var json = args.Contains("--json");
        var strict = args.Contains("--strict");
        var zips = args.Where(a => a is not "--json" and not "--strict").ToList();
        if (zips.Count == 0) throw new ArgumentException("No zip given.");
        var unknown = zips.FirstOrDefault(z => z.StartsWith("--"));
        if (unknown != null) throw new ArgumentException($"Unknown option '{unknown}'.");

        var work = Path.Combine(Path.GetTempPath(), $"misadex-arm-{Guid.NewGuid():N}");
        var results = new List<PackageCheckResult>();
        try
        {
            // All zips share one work folder. A path given twice is checked twice.
            foreach (var zip in zips)
                results.Add(await PackageCheck.CheckAsync(Path.GetFullPath(zip), work, strict));
        }
        finally { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }

        // JSON mode prints the inspector's results instead of the table. The table uses the zip's
        // file name as Project and its full path as Zip.
        if (json)
            Console.WriteLine(JsonSerializer.Serialize(results.Select(r => new { r.Zip, r.Status, r.Accepted, r.Error, r.Messages, r.Notes, r.Package }), jsonOptions));
        else
            report(results.Select(r => new ManifestRow(r.Status, r.Key, r.Package?.Version.ToString() ?? "", Path.GetFileName(r.Zip), r.Zip, r.Upload, string.Join("; ", r.Messages), string.Join("; ", r.Notes))).ToList());
        return ExitCode.For(results.Select(r => r.Status), strict);
    }

    private static async Task<int> describe(string[] args)
    {
        string? project = null, outputDir = null, arm = null;
        var configuration = "Release";
        var strict = false;
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--project": project = value(args, ref i); break;
                case "--arm": arm = value(args, ref i); break;
                case "--out": outputDir = value(args, ref i); break;
                case "--configuration": configuration = value(args, ref i); break;
                case "--strict": strict = true; break;
                default: throw new ArgumentException($"Unknown option '{args[i]}'.");
            }

        // --project is the only required option. Without it the command ends with exit code 2.
        if (project == null) throw new ArgumentException("describe needs --project.");
        var file = projectFileOf(Path.GetFullPath(project));
        outputDir = Path.GetFullPath(outputDir ?? Path.Combine("artifacts", "arms", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
        var name = Path.GetFileNameWithoutExtension(file.Name);
        var work = Path.Combine(Path.GetTempPath(), $"misadex-arm-{Guid.NewGuid():N}");
        List<ManifestRow> rows;
        try
        {
            Console.WriteLine($"Building {name}");
            var build = Path.Combine(work, "build");
            await ArmProjects.BuildAsync(file, configuration, build);

            // The ArmType column prefers the key the check read and falls back to the
            // description's arm type key, then to an empty string.
            rows = (await DescriptionZips.WriteAsync(build, arm, name, outputDir, work, strict))
                .Select(d => new ManifestRow(d.Check.Status, d.Check.Key is { Length: > 0 } key ? key : d.ArmTypeKey ?? "",
                    d.Check.Package?.Version.ToString() ?? "", name, d.Check.Zip, d.Check.Upload,
                    string.Join("; ", d.Check.Messages), string.Join("; ", d.Check.Notes))).ToList();
        }
        catch (Exception error) when (error is InvalidOperationException or DataRuleBrokenException)
        {
            // Only these two exception types collapse into one FAILED row, labelled with the --arm
            // value if there is one. Other exceptions propagate.
            rows = [new("FAILED", arm ?? "", "", name, "", "", error.Message, "")];
        }
        finally { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); }

        report(rows);
        return ExitCode.For(rows.Select(r => r.Status), strict);
    }

    /// <summary>
    /// An existing file is returned without checking its extension. A folder must hold exactly one
    /// *.csproj at its top level. A missing path gives an empty list and so the same
    /// ArgumentException.
    /// </summary>
    private static FileInfo projectFileOf(string path)
    {
        if (File.Exists(path)) return new FileInfo(path);

        var files = Directory.Exists(path) ? Directory.GetFiles(path, "*.csproj") : [];
        if (files.Length != 1) throw new ArgumentException($"'{path}' is neither a project file nor a folder with exactly one.");
        return new FileInfo(files[0]);
    }

    /// <summary>
    /// Moves i onto the value so the caller's loop skips it. For ["--src","x"] at i=0 it returns
    /// "x" and leaves i at 1. An option in last place throws "--src needs a value."
    /// </summary>
    private static string value(string[] args, ref int i)
    {
        if (i + 1 >= args.Length) throw new ArgumentException($"{args[i]} needs a value.");
        return args[++i];
    }

    /// <summary>
    /// Prints an aligned table, then a line for each row with messages and a NOTE line for each row
    /// with notes.
    /// </summary>
    private static void report(List<ManifestRow> rows)
    {
        var columns = new[] { "Status", "ArmType", "Version", "Project", "Upload" };
        var cells = rows.Select(r => new[] { r.Status, r.ArmType, r.Version, r.Project, r.Upload }).ToList();
        // Each column is as wide as its longest cell or its header, whichever is longer.
        var widths = columns.Select((h, c) => cells.Select(row => row[c].Length).Append(h.Length).Max()).ToArray();
        // Cells are joined by two spaces and the trailing padding is trimmed from each line.
        string Line(IEnumerable<string> values) => string.Join("  ", values.Select((v, c) => v.PadRight(widths[c]))).TrimEnd();

        Console.WriteLine();
        Console.WriteLine(Line(columns));
        Console.WriteLine(Line(widths.Select(w => new string('-', w))));
        foreach (var row in cells) Console.WriteLine(Line(row));
        Console.WriteLine();

        foreach (var row in rows.Where(r => r.Messages.Length > 0))
            Console.WriteLine($"{row.Status} {row.Project}: {row.Messages}");
        foreach (var row in rows.Where(r => r.Notes.Length > 0))
            Console.WriteLine($"NOTE {row.Project}: {row.Notes}");
    }

    /// <summary>
    /// Each row gets a CheckedBy column naming the tool version. The file is written as UTF-8 with
    /// a byte order mark.
    /// </summary>
    private static void writeManifest(string path, List<ManifestRow> rows)
    {
        var text = new StringBuilder();
        // Every field is quoted, including the header, so commas and semicolons inside messages
        // never split a column.
        text.AppendLine(string.Join(",", new[] { "Status", "ArmType", "Version", "Project", "Zip", "Upload", "Messages", "Notes", "CheckedBy" }.Select(quote)));
        foreach (var row in rows)
            text.AppendLine(string.Join(",", new[] { row.Status, row.ArmType, row.Version, row.Project, row.Zip, row.Upload, row.Messages, row.Notes, $"misadex-arm {ToolVersion}" }.Select(quote)));
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    /// <summary>
    /// Doubles embedded quotes CSV-style: say "hi" becomes "say ""hi""".
    /// </summary>
    private static string quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// One row per project or zip. Fields that are unknown hold empty strings rather than null, and
/// Messages and Notes join their entries with "; ".
/// </summary>
internal record ManifestRow(string Status, string ArmType, string Version, string Project, string Zip, string Upload, string Messages, string Notes);
