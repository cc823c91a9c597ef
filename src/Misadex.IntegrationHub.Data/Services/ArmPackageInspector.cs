namespace Misadex.IntegrationHub.Data.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Xml.Linq;

    using Misadex.IntegrationHub.Data.Entities;
    using Misadex.IntegrationHub.Data.Infrastructure;

    /// <summary>
    /// Reads what a packaged arm says about itself, without running it.
    ///
    /// It loads the package's own assemblies through <see cref="MetadataLoadContext"/>, so nothing in the package
    /// executes. The configuration schema is derived from the configuration class the package carries.
    /// </summary>
    public class ArmPackageInspector
    {
        /// <summary>
        /// The interface every configuration class implements; matched by full name because the
        /// package's types live in a separate load context and never compare equal to the host's.
        /// </summary>
        private const string configurationInterface = "Misadex.IntegrationHub.Models.ArmImplementation.IArmConfiguration";
        private const string armInterface = "Misadex.IntegrationHub.Models.ArmImplementation.IArm";
        /// <summary>
        /// The compiler marks a C# required member with this attribute; its presence makes a field
        /// mandatory.
        /// </summary>
        private const string requiredMemberAttribute = "System.Runtime.CompilerServices.RequiredMemberAttribute";
        private const string fileVersionAttribute = "System.Reflection.AssemblyFileVersionAttribute";
        private const string writesToDataHubAttribute = "Misadex.IntegrationHub.Models.ArmImplementation.WritesToDataHubAttribute";
        private const string armTypeAttribute = "Misadex.IntegrationHub.Models.ArmImplementation.ArmTypeAttribute";
        private const string companyAttribute = "System.Reflection.AssemblyCompanyAttribute";

        /// <summary>
        /// Configuration classes the models themselves declare. They implement the configuration
        /// interface too, but are bases to derive from, not a package's own configuration.
        /// </summary>
        private static readonly string[] baseConfigurationTypes =
            [
                "Misadex.IntegrationHub.Models.ArmImplementation.MessageHandlerBaseConfig",
                "Misadex.IntegrationHub.Models.ArmImplementation.PeriodicArmBaseConfig",
                "Misadex.IntegrationHub.Models.ArmImplementation.CrontabArmBaseConfig"
            ];

        /// <summary>
        /// Generic arm base classes whose first type argument is the arm's configuration class. The
        /// backtick suffix is the metadata arity, so both arities of MessageHandlerArmBase are
        /// listed.
        /// </summary>
        private static readonly string[] armBaseTypes =
            [
                "Misadex.IntegrationHub.Models.ArmImplementation.MessageHandlerArmBase`1",
                "Misadex.IntegrationHub.Models.ArmImplementation.MessageHandlerArmBase`2",
                "Misadex.IntegrationHub.Models.ArmImplementation.PeriodicArmBase`1",
                "Misadex.IntegrationHub.Models.ArmImplementation.CrontabArmBase`1"
            ];

        /// <summary>
        /// Whether a folder holds an external arm type's description rather than a package: a package always holds
        /// the executable that starts the arm, a description holds none.
        /// </summary>
        public static bool IsDescription(string directory) => Directory.GetFiles(directory, "*.exe").Length == 0;

        /// <summary>
        /// Reads an external arm type's description from a folder of assemblies.
        ///
        /// The description is the arm type's metadata without its code: its schema, what it writes, what it says about
        /// itself. The folder must hold a class carrying <c>ArmTypeAttribute</c>. <paramref name="armTypeKey"/>, or
        /// the key the folder's marker names, selects one where the folder holds several;
        /// <see cref="DescribedArmTypeKeys"/> lists what the folder holds, to choose by.
        /// </summary>
        public ArmPackageInfo Describe(string directory, string? armTypeKey = null)
        {
            // Describe always marks the result as an external arm type, with no entry assembly.
            DirectoryInfo folder = new DirectoryInfo(directory);

            if (!folder.Exists)
            {
                throw new DataRuleBrokenException($"Package directory '{directory}' does not exist.");
            }

            // Counted recursively, so files in subfolders count toward the size and file count.
            FileInfo[] listing = folder.GetFiles("*", SearchOption.AllDirectories);

            // A folder with no marker describes the arm type a caller named, or the single one it has.
            using MetadataLoadContext loadContext = createLoadContext(folder);

            List<string> warnings = [];
            // A key the caller names overrides the marker; a marker that is present but names no
            // key throws before any type is chosen.
            Type configurationType = findDescribedConfiguration(loadContext, folder, warnings, armTypeKey ?? readDescriptionMarker(folder));

            // A description's version is that of the assembly declaring its configuration class.
            string configurationName = configurationType.FullName ?? configurationType.Name;

            // WritesToDataHub requires a declaration only where the assembly declaring
            // ArmTypeAttribute also declares WritesToDataHubAttribute; a description has no entry
            // assembly to judge that by.
            return new ArmPackageInfo()
            {
                Version = readVersion(configurationType.Assembly, $"{configurationType.Assembly.GetName().Name}.dll"),
                EntryAssembly = string.Empty,
                DescribesExternalArmType = true,
                FileCount = listing.Length,
                SizeBytes = listing.Sum(f => f.Length),
                ConfigurationType = configurationName,
                Fields = deriveFields(configurationType, warnings),
                WritesToDataHub = DecideWritesToDataHub(
                    armTypeAttributeOf(configurationType).AttributeType.Assembly.GetType(writesToDataHubAttribute) != null,
                    declaredWritesToDataHub(configurationType),
                    configurationName),
                ArmType = declaredArmType(configurationType),
                Warnings = warnings,
            };
        }

        /// <summary>
        /// The files of a description's folder that describe the selected arm type: the assemblies that declare its
        /// <c>ArmType</c> attribute, its configuration class, the classes that class derives from and the types of
        /// their properties, each with its XML documentation where the folder holds it.
        /// </summary>
        public List<FileInfo> DescriptionFiles(string directory, string? armTypeKey = null)
        {
            DirectoryInfo folder = new DirectoryInfo(directory);

            using MetadataLoadContext loadContext = createLoadContext(folder);

            // Warnings are discarded here: this call only selects files, and Describe reports the
            // same warnings.
            Type configurationType = findDescribedConfiguration(loadContext, folder, [], armTypeKey ?? readDescriptionMarker(folder));

            // Ignoring case so two references to the same assembly differing only in case yield
            // one file pair.
            HashSet<string> assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A generic type names its own assembly and those of its type arguments.
            void addAssemblyOf(Type type)
            {
                // The whole body is guarded because resolving the assembly or the generic
                // arguments of a type outside the folder or runtime throws.
                try
                {
                    string? name = type.Assembly.GetName().Name;
                    if (name != null)
                    {
                        assemblies.Add(name);
                    }

                    // Only closed generic types carry arguments worth following, e.g. List of a
                    // configuration enum adds the enum's assembly.
                    if (!type.IsGenericType)
                    {
                        return;
                    }

                    foreach (Type argument in type.GetGenericArguments())
                    {
                        addAssemblyOf(argument);
                    }
                }
                catch (Exception)
                {
                    // A type the load context cannot resolve names no assembly.
                }
            }

            // Never null here: findDescribedConfiguration only returns classes that carry the
            // attribute.
            addAssemblyOf(armTypeAttributeOf(configurationType)!.AttributeType);

            try
            {
                // Stops at System.Object so the runtime's core assembly is not added; it lies
                // outside the folder and would be dropped by the existence check anyway.
                for (Type? type = configurationType; type != null && type.FullName != "System.Object"; type = type.BaseType)
                {
                    addAssemblyOf(type);

                    // DeclaredOnly, because each level of the hierarchy is visited in turn.
                    foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        addAssemblyOf(property.PropertyType);
                    }
                }
            }
            catch (Exception)
            {
                // An unresolvable base type ends the hierarchy.
            }

            // Only files directly in the folder are returned; an assembly resolved from the
            // runtime directory has no file there and drops out.
            return assemblies
                .SelectMany(name => new[] { $"{name}.dll", $"{name}.xml" })
                .Select(file => new FileInfo(Path.Combine(folder.FullName, file)))
                .Where(file => file.Exists)
                .ToList();
        }

        /// <summary>
        /// The marker file <c>misadex-arm describe</c> writes beside an arm type's assemblies, holding
        /// <c>{"key":"&lt;arm type key&gt;"}</c>. <see cref="Describe"/> takes it to select the arm type it describes.
        /// </summary>
        public const string DescriptionMarkerFile = "armtype.json";

        /// <summary>
        /// Every arm-type key a description's folder holds a declaration of, in ordinal order — what a caller may
        /// choose from when the folder holds more than one.
        /// </summary>
        public List<string> DescribedArmTypeKeys(string directory)
        {
            DirectoryInfo folder = new DirectoryInfo(directory);

            using MetadataLoadContext loadContext = createLoadContext(folder);

            // Classes whose key is missing or not a string drop out, and duplicate keys collapse
            // to one entry.
            return describedConfigurations(loadContext, folder, [])
                .Select(declaredKey)
                .OfType<string>()
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Writes the marker naming the arm type an uploaded folder describes. <see cref="Describe"/> reads it back.
        /// It is JSON with a <c>key</c>, so the format can grow without a breaking change.
        /// </summary>
        public static void WriteDescriptionMarker(string directory, string armTypeKey)
        {
            // Built through JsonObject so the key is escaped, whatever characters it holds.
            JsonObject marker = new JsonObject { ["key"] = armTypeKey };

            File.WriteAllText(Path.Combine(directory, DescriptionMarkerFile), marker.ToJsonString());
        }

        /// <summary>
        /// The arm type a folder's marker names — <c>null</c> where the folder holds no marker. A marker that names
        /// no key is an error.
        /// </summary>
        private static string? readDescriptionMarker(DirectoryInfo directory)
        {
            FileInfo markerFile = new FileInfo(Path.Combine(directory.FullName, DescriptionMarkerFile));
            if (!markerFile.Exists)
            {
                return null;
            }

            string? key = null;

            try
            {
                // A JSON value that is not an object becomes null here and falls through to the
                // "names no key" error.
                JsonObject? marker = JsonNode.Parse(File.ReadAllText(markerFile.FullName)) as JsonObject;

                if (marker != null)
                {
                    // The property name is matched ignoring case, so "Key" is read as well as
                    // "key"; the first match wins.
                    KeyValuePair<string, JsonNode?> entry = marker.FirstOrDefault(p => p.Key.Equals("key", StringComparison.OrdinalIgnoreCase));
                    // GetValue throws InvalidOperationException for a non-string value such as a
                    // number; the catch below turns that into the same error.
                    key = entry.Value?.GetValue<string>();
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
            {
                // A marker that will not read gets the same message as one that names no key, rather than an
                // exception the caller cannot act on.
            }

            // An empty or whitespace key is treated as no key at all.
            if (!string.IsNullOrWhiteSpace(key))
            {
                return key;
            }

            throw new DataRuleBrokenException(
                $"The description's {DescriptionMarkerFile} names no arm type. It holds {{\"key\": \"<arm type key>\"}}, the key of the "
                + $"[ArmType] on the configuration class the zip describes, as misadex-arm describe writes it."
            );
        }

        private static string? declaredKey(Type type)
        {
            try
            {
                CustomAttributeData? attribute = armTypeAttributeOf(type);

                // The key is the attribute's first constructor argument; an attribute with none
                // gives a default argument whose Value is null.
                return attribute?.ConstructorArguments.FirstOrDefault().Value as string;
            }
            catch (Exception)
            {
                // Any failure resolving the attribute counts as no key, so one broken type does
                // not stop listing the rest.
                return null;
            }
        }

        /// <summary>
        /// The configuration class a description describes: the one carrying the given key where a key is named,
        /// otherwise the folder's single declaration.
        /// </summary>
        private static Type findDescribedConfiguration(
            MetadataLoadContext loadContext, DirectoryInfo directory, List<string> warnings, string? armTypeKey)
        {
            static string named(IEnumerable<Type> types)
                => string.Join(", ", types.Select(t => t.FullName).Order(StringComparer.Ordinal));

            List<Type> declared = describedConfigurations(loadContext, directory, warnings);

            if (armTypeKey != null)
            {
                // Compared ordinally and case-sensitively, since the key names a storage folder.
                List<Type> chosen = [.. declared.Where(t => declaredKey(t) == armTypeKey)];

                switch (chosen.Count)
                {
                    case 1:
                        return chosen[0];
                    case 0:
                        // The message lists every declared class with its key, so the caller sees
                        // which keys the folder does hold.
                        throw new DataRuleBrokenException(
                            $"The description is of the arm type '{armTypeKey}', but no class in it carries "
                            + $"[ArmType(\"{armTypeKey}\")]"
                            + (declared.Count == 0 ? ". " : ": " + string.Join(", ", declared.Select(
                                t => $"{t.FullName} ('{declaredKey(t)}')").Order(StringComparer.Ordinal)) + ". ")
                            + $"Describe the application again with misadex-arm describe.");
                    default:
                        throw new DataRuleBrokenException(
                            $"The description is of the arm type '{armTypeKey}', and {chosen.Count} classes carry that key "
                            + $"({named(chosen)}). An arm type is declared on one configuration class.");
                }
            }

            // Without a key, the folder must hold exactly one declaration; two or more are
            // ambiguous and stop the upload rather than picking one.
            switch (declared.Count)
            {
                case 1:
                    return declared[0];
                case 0:
                    throw new DataRuleBrokenException(
                        "The zip contains no .exe, so it was read as the description of an external arm type, "
                        + "but no class in it carries [ArmType]. Put [ArmType(\"key\", Name = \"...\")] on the arm's "
                        + "configuration class, and zip the assembly holding it with its XML documentation. A package of "
                        + "an arm the hub runs needs its .exe.");
                default:
                    throw new DataRuleBrokenException(
                        $"The zip describes {declared.Count} external arm types ({named(declared)}) and does not say "
                        + $"which one it is. "
                        + $"misadex-arm describe from 1.13.1.0 makes one zip per arm type, each naming its own in {DescriptionMarkerFile}.");
            }
        }

        /// <summary>
        /// Every class the folder's assemblies declare as an arm type with <c>[ArmType]</c>, other than arms
        /// themselves.
        /// </summary>
        private static List<Type> describedConfigurations(
            MetadataLoadContext loadContext, DirectoryInfo directory, List<string> warnings)
        {
            List<Type> declared = [];

            // Only the folder's top level is searched; assemblies in subfolders are not scanned.
            foreach (FileInfo file in directory.GetFiles("*.dll"))
            {
                Assembly assembly;

                try
                {
                    assembly = loadContext.LoadFromAssemblyPath(file.FullName);
                }
                catch (BadImageFormatException)
                {
                    // A native library. It is not where an arm type is described.
                    continue;
                }
                catch (Exception ex)
                {
                    // The failure is reported, and the other assemblies are still scanned.
                    warnings.Add($"'{file.Name}' could not be read: {ex.Message}");
                    continue;
                }

                foreach (Type type in getTypes(assembly))
                {
                    try
                    {
                        // Arms that carry ArmType are excluded: a description declares the type on
                        // its configuration class, not on an arm.
                        if (type == null || !type.IsClass || implementsInterface(type, armInterface))
                        {
                            continue;
                        }

                        if (armTypeAttributeOf(type) != null)
                        {
                            declared.Add(type);
                        }
                    }
                    catch (Exception)
                    {
                        // A type whose interfaces or attributes cannot be resolved is left out
                        // rather than failing the folder.
                        continue;
                    }
                }
            }

            return declared;
        }

        /// <summary>
        /// The <c>ArmType</c> attribute the type itself carries, or <c>null</c>.
        /// </summary>
        private static CustomAttributeData? armTypeAttributeOf(Type type)
            => attributeNamed(type.GetCustomAttributesData(), armTypeAttribute);

        private static CustomAttributeData? attributeNamed(IEnumerable<CustomAttributeData> attributes, string fullName)
        {
            foreach (CustomAttributeData attribute in attributes)
            {
                // An attribute whose type the load context cannot resolve throws here, not when the collection is
                // built — the context resolves on demand. It is skipped.
                try
                {
                    // Matched by full name for the same reason as the interfaces: the attribute
                    // type belongs to the package's load context.
                    if (attribute.AttributeType.FullName == fullName)
                    {
                        return attribute;
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the package's own metadata: its version, its entry executable, its configuration class and the
        /// configuration fields derived from it, and the arm type its arm declares.
        /// </summary>
        public ArmPackageInfo Inspect(string packageDirectory)
        {
            DirectoryInfo directory = new DirectoryInfo(packageDirectory);

            if (!directory.Exists)
            {
                throw new DataRuleBrokenException($"Package directory '{packageDirectory}' does not exist.");
            }

            // Finding the executable first fails fast on a folder that is not a package, before
            // any assembly is loaded.
            FileInfo entryExecutable = findEntryExecutable(directory);

            // A published application has two of these: the apphost and the managed assembly behind it. Reading
            // assembly metadata from the apphost finds no attributes, which would report a perfectly good package as
            // one with no display name and no configuration schema.
            FileInfo entryAssembly = findManagedEntryAssembly(directory, entryExecutable);

            FileInfo[] listing = directory.GetFiles("*", SearchOption.AllDirectories);

            using MetadataLoadContext loadContext = createLoadContext(directory);

            // Unlike the other assemblies, a failure to load the entry assembly is not caught and
            // ends the inspection.
            Assembly assembly = loadContext.LoadFromAssemblyPath(entryAssembly.FullName);

            ArmPackageInfo info = new ArmPackageInfo()
            {
                Version = readVersion(assembly, entryAssembly.Name),
                EntryAssembly = entryExecutable.Name,
                FileCount = listing.Length,
                SizeBytes = listing.Sum(f => f.Length),
            };

            (Type configurationType, Type? arm) = findConfigurationType(loadContext, directory, assembly, info.Warnings);

            // FullName is null for some constructed generic types, hence the plain name fallback.
            info.ConfigurationType = configurationType.FullName ?? configurationType.Name;

            info.Fields = deriveFields(configurationType, info.Warnings);
            // Here the judgement of whether the annotation is required comes from the assembly
            // declaring IArmConfiguration as the configuration class sees it.
            info.WritesToDataHub = DecideWritesToDataHub(KnowsWritesToDataHub(configurationType), declaredWritesToDataHub(configurationType), info.ConfigurationType);

            // The arm type the arm declares through [ArmType]. A package with no arm found, or whose arm declares
            // none, has none.
            info.ArmType = arm == null ? null : declaredArmType(arm);

            return info;
        }

        /// <summary>
        /// The metadata an arm type class declares about itself through <c>ArmType</c>, if it declares any.
        ///
        /// A declaration whose key does not follow the rules, or which has no name, is rejected by
        /// <see cref="DecideArmType"/>.
        /// </summary>
        private static ArmTypeDeclaration? declaredArmType(Type arm)
        {
            CustomAttributeData? attribute;

            try
            {
                // Resolving the attribute's type can throw for an arm built against assemblies the
                // folder lacks; that arm is treated as declaring nothing.
                attribute = armTypeAttributeOf(arm);
            }
            catch (Exception)
            {
                return null;
            }

            if (attribute == null)
            {
                return null;
            }

            // A key that is not a string becomes null, which DecideArmType then rejects as an
            // invalid key.
            string? key = attribute.ConstructorArguments.FirstOrDefault().Value as string;
            string? name = namedArgument(attribute, "Name");
            string? description = namedArgument(attribute, "Description");
            string? author = namedArgument(attribute, "Author");
            string? company = companyOf(arm.Assembly);

            return DecideArmType(key, name, description, author, company, arm.FullName ?? arm.Name);
        }

        /// <summary>
        /// A named argument that is absent yields a default argument whose Value is null.
        /// </summary>
        private static string? namedArgument(CustomAttributeData attribute, string name)
            => attribute.NamedArguments.FirstOrDefault(a => a.MemberName == name).TypedValue.Value as string;

        /// <summary>
        /// Pure: what the configuration class declares about writing to the DataHub. Where the arm is built against
        /// models that know the attribute, a declaration is required.
        /// </summary>
        public static bool? DecideWritesToDataHub(bool attributeKnown, bool? declared, string configurationType)
        {
            // A declaration is always returned as given. Without one, null is returned only for
            // arms built against models that do not know the attribute; otherwise it throws.
            if (declared.HasValue || !attributeKnown)
            {
                return declared;
            }

            throw new DataRuleBrokenException(
                $"The configuration class '{configurationType}' does not say whether the arm writes to the DataHub. "
                + "The arm is built against a version of Misadex.IntegrationHub.Models that requires it: "
                + "add [WritesToDataHub(true)] if the arm stores what it receives in the DataHub, and "
                + "[WritesToDataHub(false)] otherwise.");
        }

        /// <summary>
        /// True when the configuration class is built against a version of the models that declares
        /// <c>WritesToDataHubAttribute</c> beside <c>IArmConfiguration</c>, and so requires the annotation.
        /// </summary>
        public static bool KnowsWritesToDataHub(Type configurationType)
        {
            try
            {
                // First throws where the class does not implement the interface; the catch turns
                // that into false, so no annotation is required.
                return configurationType.GetInterfaces().First(i => i.FullName == configurationInterface).Assembly.GetType(writesToDataHubAttribute) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// What the class, or the nearest base class that says, declares with <c>WritesToDataHub</c>; <c>null</c>
        /// where none does.
        /// </summary>
        private static bool? declaredWritesToDataHub(Type configurationType)
        {
            // The nearest declaration wins: a derived class's attribute is seen before any base's.
            for (Type? type = configurationType; type != null && type.FullName != "System.Object"; type = type.BaseType)
            {
                CustomAttributeData? attribute = attributeNamed(type.GetCustomAttributesData(), writesToDataHubAttribute);

                if (attribute == null)
                {
                    continue;
                }

                IList<CustomAttributeTypedArgument>? arguments = attribute.ConstructorArguments;

                // An attribute without exactly one boolean argument is skipped, and the search
                // goes on to the base class.
                if (arguments != null && arguments.Count == 1 && arguments[0].Value is bool value)
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// The entry point is the package's single executable.
        ///
        /// The host starts an arm by locating it, so zero executables and more than one are the same failure — the
        /// package could not have been started. The error lists what was found, because "the package had 3 files" is
        /// not actionable and "the package had app.exe, tool.exe and updater.exe" is.
        /// </summary>
        private static FileInfo findEntryExecutable(DirectoryInfo directory)
        {
            // Top level only: an .exe in a subfolder neither counts nor is found as the entry
            // point.
            FileInfo[] executables = directory.GetFiles("*.exe");

            switch (executables.Length)
            {
                case 1:
                    return executables[0];
                case 0:
                    throw new DataRuleBrokenException(
                        "The package contains no .exe. An arm is a console application, and the host starts it by "
                        + "locating the single executable in the package.");
                default:
                    throw new DataRuleBrokenException(
                        $"The package contains {executables.Length} executables "
                        + $"({string.Join(", ", executables.Select(f => f.Name))}). The host starts an arm by "
                        + $"locating exactly one, so it cannot tell which of these to run.");
            }
        }

        /// <summary>
        /// The managed assembly the executable runs.
        ///
        /// <c>MetadataLoadContext.LoadFromAssemblyPath()</c> requires a managed assembly, and the apphost is not
        /// one — the managed code lives in the dll beside it, with the same name and the extension <c>.dll</c>.
        /// </summary>
        private static FileInfo findManagedEntryAssembly(DirectoryInfo directory, FileInfo entryExecutable)
        {
            // For example an entry executable "MyArm.exe" is paired with "MyArm.dll".
            string managedName = $"{Path.GetFileNameWithoutExtension(entryExecutable.Name)}.dll";

            return directory.GetFiles(managedName).FirstOrDefault()
                ?? throw new DataRuleBrokenException(
                    $"The package contains '{entryExecutable.Name}' but no '{managedName}' beside it. Publish the arm "
                    + "with the default layout — a single-file publish has no assemblies to read the configuration schema "
                    + "from, and the host expects to find them on disk.");
        }

        private static MetadataLoadContext createLoadContext(DirectoryInfo directory)
        {
            List<string> assemblies = [];

            // The folder's own assemblies come first, so the package's copy of an assembly is
            // listed before the runtime's.
            assemblies.AddRange(directory.GetFiles("*.dll").Select(f => f.FullName));
            // The host's runtime directory supplies the core library; without it
            // MetadataLoadContext has no core assembly and cannot resolve System.Object.
            assemblies.AddRange(Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll"));

            return new MetadataLoadContext(new PathAssemblyResolver(assemblies));
        }

        /// <summary>
        /// The version of the arm, read from the file version attribute — <c>dotnet publish</c> copies
        /// <c>&lt;Version&gt;</c> of the project file into it. The assembly version is the fallback.
        /// </summary>
        private static Version readVersion(Assembly assembly, string fileName)
        {
            // The file version is a free string; one that does not parse as Version, such as one
            // with a text suffix, falls back to the assembly version.
            if (Version.TryParse(attributeNamed(assembly.GetCustomAttributesData(), fileVersionAttribute)?.ConstructorArguments.FirstOrDefault().Value as string, out Version? fileVersion))
            {
                return fileVersion;
            }

            return assembly.GetName().Version
                ?? throw new DataRuleBrokenException($"'{fileName}' carries no assembly version. The package version is read from the arm's own "
                    + $"assembly, so set <Version> in the arm's project file.");
        }

        private static (Type ConfigurationType, Type? Arm) findConfigurationType(
            MetadataLoadContext loadContext, DirectoryInfo directory, Assembly entryAssembly,
            List<string> warnings)
        {
            List<Type> found = [];
            List<Type> arms = [];

            foreach (FileInfo file in directory.GetFiles("*.dll"))
            {
                Assembly assembly;

                try
                {
                    assembly = loadContext.LoadFromAssemblyPath(file.FullName);
                }
                catch (BadImageFormatException)
                {
                    // A native library next to the assembly. It is not where the schema is described.
                    continue;
                }
                catch (Exception ex)
                {
                    warnings.Add($"'{file.Name}' could not be read: {ex.Message}");
                    continue;
                }

                foreach (Type type in getTypes(assembly))
                {
                    try
                    {
                        // Abstract classes are skipped: they are neither runnable arms nor a
                        // configuration the host can create.
                        if (type == null || !type.IsClass || type.IsAbstract)
                        {
                            continue;
                        }

                        // A runnable arm — public, non-generic, with a parameterless constructor — names its
                        // configuration class through the arm base class it derives from.
                        if (isRunnableArm(type))
                        {
                            arms.Add(type);
                        }

                        // Checked after the arm test, so a base configuration class cannot become
                        // the configuration even if nothing else is found.
                        if (baseConfigurationTypes.Contains(type.FullName))
                        {
                            continue;
                        }

                        if (implementsInterface(type, configurationInterface))
                        {
                            found.Add(type);
                        }
                    }
                    catch (Exception)
                    {
                        // A type with a missing dependency cannot be examined through MetadataLoadContext. It is
                        // skipped rather than failing the whole package.
                        continue;
                    }
                }
            }

            (Type ConfigurationType, Type? Arm)? fromArms = configurationOfArms(arms, entryAssembly, warnings);

            if (fromArms.HasValue)
            {
                // An arm's named configuration takes precedence over a class merely implementing
                // the interface.
                return fromArms.Value;
            }

            // No arm names its configuration: the configuration classes decide — the most derived ones, those of the
            // entry assembly first, in ordinal order. The arm is the entry assembly's, where it holds exactly one.
            List<Type> entryArms = arms.Where(a => a.Assembly.FullName == entryAssembly.FullName).ToList();
            Type? arm = entryArms.Count == 1 ? entryArms[0] : null;

            // Keeps only the most derived classes: a configuration that another one found derives
            // from is dropped, so a class and its subclass yield the subclass.
            found = found.Where(t => !found.Any(other => derivesFrom(other, t))).ToList();

            List<Type> inEntryAssembly = found.Where(t => t.Assembly.FullName == entryAssembly.FullName).ToList();

            // Classes in the entry assembly win, but classes from dependencies remain candidates
            // where the entry assembly has none.
            if (inEntryAssembly.Count > 0)
            {
                found = inEntryAssembly;
            }

            // Ordinal order makes the choice among several deterministic from one inspection to
            // the next.
            found = found.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();

            if (found.Count == 0)
            {
                throw new DataRuleBrokenException(
                    "No configuration class was found in the package. The arm's configuration class must implement "
                    + "Misadex.IntegrationHub.Models.ArmImplementation.IArmConfiguration — derive it from "
                    + "MessageHandlerBaseConfig, PeriodicArmBaseConfig or CrontabArmBaseConfig. If it does, check that the "
                    + "package contains every assembly the arm was built against.");
            }

            if (found.Count > 1)
            {
                warnings.Add(
                    $"The package declares {found.Count} configuration classes "
                    + $"({string.Join(", ", found.Select(t => t.FullName))}). Fields were derived from "
                    + $"'{found[0].FullName}'.");
            }

            return (found[0], arm);
        }

        /// <summary>
        /// Every type of an assembly that can be read: where some cannot, those that can; where the assembly cannot
        /// be read at all, none.
        /// </summary>
        private static IEnumerable<Type> getTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types holds null for every type that failed to load; callers skip nulls.
                return ex.Types;
            }
            catch (Exception)
            {
                return [];
            }
        }

        /// <summary>
        /// Whether <paramref name="ancestor"/> is among the base classes of <paramref name="type"/>.
        /// </summary>
        private static bool derivesFrom(Type type, Type ancestor)
        {
            try
            {
                // Compared by reference, which holds within the one load context these types come
                // from.
                for (Type? baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    if (baseType == ancestor)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                // An unresolvable base type ends the chain.
            }

            return false;
        }

        /// <summary>
        /// Whether the type implements the named interface; a type whose interfaces cannot be resolved does not.
        /// </summary>
        private static bool implementsInterface(Type type, string interfaceName)
        {
            try
            {
                return type.GetInterfaces().Any(i => i.FullName == interfaceName);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pure: the declaration an arm type class makes through <c>ArmType</c>. The key must be valid and a name
        /// must be given; the author falls back to the assembly's company.
        /// </summary>
        public static ArmTypeDeclaration? DecideArmType(string? key, string? name, string? description, string? author, string? company, string armClass)
        {
            // The key rule is enforced by ArmTypeDeclaration.IsValidKey; a null key fails it with
            // an empty key in the message.
            if (!ArmTypeDeclaration.IsValidKey(key))
            {
                throw new DataRuleBrokenException(
                    $"The arm class '{armClass}' declares the arm type key '{key}'. A key is lower-case letters and digits, "
                    + "separated by single '.' or '-', and at most 64 characters, because it names the folder the arm type's "
                    + "packages are stored in.");
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new DataRuleBrokenException(
                    $"The arm class '{armClass}' declares the arm type '{key}' without a name. Add Name = \"...\" to its "
                    + "[ArmType] attribute.");
            }

            return new ArmTypeDeclaration
            {
                Key = key!,
                Name = name.Trim(),
                Description = description?.Trim() ?? string.Empty,

                // The declared author, or the assembly's company where the arm declares none.
                Author = !string.IsNullOrWhiteSpace(author) ? author.Trim() : company?.Trim() ?? string.Empty,
            };
        }

        /// <summary>
        /// The company an assembly names, the author of an arm type that declares none.
        /// </summary>
        private static string? companyOf(Assembly assembly)
        {
            try
            {
                return attributeNamed(assembly.GetCustomAttributesData(), companyAttribute)?.ConstructorArguments.FirstOrDefault().Value as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <param name="propertyName">
        /// The member's name, for the one convention the type alone cannot carry: a string property whose name ends
        /// in <c>Topic</c> is a topic.
        /// </param>
        private static bool tryMapFieldType(string propertyName, Type propertyType, out ConfigurationFieldType fieldType, out Dictionary<string, string>? options)
        {
            options = null;
            fieldType = ConfigurationFieldType.String;

            // Nullable<T> is how optional values are expressed; the field is that of T.
            Type effective = unwrapNullable(propertyType);

            if (effective.IsEnum)
            {
                fieldType = ConfigurationFieldType.OptionList;
                options = enumOptions(effective);

                return true;
            }

            switch (effective.FullName)
            {
                // Ordinal and case-sensitive: "ErrorTopic" is a topic, "Errortopic" is a plain
                // string.
                case "System.String": fieldType = propertyName.EndsWith("Topic", StringComparison.Ordinal) ? ConfigurationFieldType.Topic : ConfigurationFieldType.String; return true;
                // Only these integer widths map; byte, unsigned and floating-point properties fall
                // through to the warning.
                case "System.Int16":
                case "System.Int32":
                case "System.Int64": fieldType = ConfigurationFieldType.Integer; return true;
                case "System.Boolean": fieldType = ConfigurationFieldType.Boolean; return true;
            }

            return false;
        }

        /// <summary>
        /// Compared by name because the load context's Nullable is not the host's
        /// typeof(Nullable&lt;&gt;).
        /// </summary>
        private static Type unwrapNullable(Type type)
            => type != null && type.IsGenericType && type.GetGenericTypeDefinition().FullName == "System.Nullable`1"
                ? type.GetGenericArguments()[0]
                : type;

        /// <summary>
        /// An enumeration's options: its member names, each keyed by itself.
        /// </summary>
        private static Dictionary<string, string> enumOptions(Type enumType)
            => enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .ToDictionary(f => f.Name, f => f.Name, StringComparer.Ordinal);

        private static bool isRequired(PropertyInfo property)
            => attributeNamed(property.GetCustomAttributesData(), requiredMemberAttribute) != null;

        private static string typeName(Type type) => type.FullName ?? type.Name;

        /// <summary>
        /// Whether the type is an arm the host can run: public, not open generic, implementing <c>IArm</c> and with
        /// a parameterless constructor.
        /// </summary>
        private static bool isRunnableArm(Type type)
        {
            try
            {
                // Open generic types are excluded because the host has no type argument to close
                // them with.
                return type != null
                    && type.IsPublic
                    && !type.ContainsGenericParameters
                    && implementsInterface(type, armInterface)
                    && type.GetConstructor(Type.EmptyTypes) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The configuration class the package's arms name, with the arm that names it — those of the entry assembly
        /// first, the first arm in ordinal order of name deciding. <c>null</c> where no arm names one.
        /// </summary>
        private static (Type ConfigurationType, Type? Arm)? configurationOfArms(List<Type> arms, Assembly entryAssembly, List<string> warnings)
        {
            // Arms whose configuration cannot be determined drop out, so an arm with an open
            // generic configuration never decides.
            List<(Type Arm, Type? Configuration)> candidates = arms
                .Select(arm => (Arm: arm, Configuration: configurationOf(arm)))
                .Where(a => a.Configuration != null)
                .ToList();

            List<(Type Arm, Type? Configuration)> inEntryAssembly = candidates
                .Where(a => a.Arm.Assembly.FullName == entryAssembly.FullName)
                .ToList();

            // Arms of the entry assembly win over arms found in its dependencies.
            if (inEntryAssembly.Count > 0)
            {
                candidates = inEntryAssembly;
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            candidates = candidates.OrderBy(a => a.Arm.FullName, StringComparer.Ordinal).ToList();

            // Distinct compares the types by reference, so two arms sharing a configuration raise
            // no warning.
            if (candidates.Select(a => a.Configuration).Distinct().Count() > 1)
            {
                warnings.Add(
                    $"The package has {candidates.Count} arms with different configuration classes "
                    + $"({string.Join(", ", candidates.Select(a => $"{a.Arm.FullName}: {a.Configuration!.FullName}"))}). Fields were "
                    + $"derived from '{candidates[0].Configuration!.FullName}', the configuration of '{candidates[0].Arm.FullName}'.");
            }

            return (candidates[0].Configuration!, candidates[0].Arm);
        }

        /// <summary>
        /// The configuration class an arm takes as the first type argument of the arm base class it derives from.
        /// </summary>
        private static Type? configurationOf(Type arm)
        {
            try
            {
                // Starts at the base class, since the arm itself is never one of the listed base
                // types.
                for (Type? type = arm.BaseType; type != null; type = type.BaseType)
                {
                    if (type.IsGenericType && armBaseTypes.Contains(type.GetGenericTypeDefinition().FullName))
                    {
                        Type argument = type.GetGenericArguments()[0];

                        // A generic parameter here means the arm is itself still generic in its
                        // configuration and names no concrete class.
                        return argument.IsGenericParameter ? null : argument;
                    }
                }
            }
            catch (Exception)
            {
                // unresolvable base type — treated as not an arm, like the other probes here
            }

            return null;
        }

        /// <summary>
        /// Derives the configurator's fields from the configuration class by reflection. Each public read-write
        /// instance property becomes one field; types with no matching field type are reported as warnings rather
        /// than guessed at.
        ///
        /// Descriptions come from XML documentation, read from the file beside the assembly that declared the
        /// property.
        /// </summary>
        private static List<DerivedConfigurationField> deriveFields(Type configurationType, List<string> warnings)
        {
            // Base classes first: a property redeclared with `new` in a derived class replaces its base's, and keeps
            // the position where the base introduced it.
            List<Type> hierarchy = [];

            // Insert at the front builds the order from the top of the hierarchy down to the class
            // itself.
            for (Type? type = configurationType; type != null && type.FullName != "System.Object"; type = type.BaseType)
            {
                hierarchy.Insert(0, type);
            }

            XmlDocumentation documentation = XmlDocumentation.For(hierarchy);

            List<DerivedConfigurationField> fields = [];
            Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (Type type in hierarchy)
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Only read-write public properties without indexers; a property with a
                    // private or init-less setter is not a field.
                    if (property.GetIndexParameters().Length != 0 || property.GetMethod?.IsPublic != true || property.SetMethod?.IsPublic != true)
                    {
                        continue;
                    }

                    if (!tryMapFieldType(property.Name, property.PropertyType, out ConfigurationFieldType fieldType, out Dictionary<string, string>? options))
                    {
                        // An unmappable property is reported once per declaration, including a
                        // base's that a derived class later replaces.
                        warnings.Add($"'{property.Name}' is a {typeName(property.PropertyType)} and has no matching configuration field type. It cannot be filled in from Hub.Management as it stands.");
                        continue;
                    }

                    DerivedConfigurationField field = new DerivedConfigurationField()
                    {
                        Name = property.Name,
                        Type = fieldType,
                        Options = options,
                        Mandatory = isRequired(property),
                        Description = documentation.SummaryFor(property),
                    };

                    // Same name replaces in place, so a redeclared property keeps its base's
                    // position; names compare case-sensitively.
                    if (positions.TryGetValue(field.Name, out int replaced))
                    {
                        fields[replaced] = field;
                    }
                    else
                    {
                        positions[field.Name] = fields.Count;
                        fields.Add(field);
                    }
                }
            }

            // SortOrder follows list position, so it runs 0, 1, 2 with no gaps after replacements.
            for (int index = 0; index < fields.Count; index++)
            {
                fields[index].SortOrder = index;
            }

            return fields;
        }

        private sealed class XmlDocumentation
        {
            private readonly Dictionary<string, string> _summaries = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// The documentation comments of every assembly the given types were declared in — the file beside each
            /// assembly, where `dotnet build` writes it when documentation is generated. An assembly without one
            /// contributes nothing, and its properties carry no description.
            /// </summary>
            public static XmlDocumentation For(IEnumerable<Type> types)
            {
                XmlDocumentation documentation = new XmlDocumentation();

                // Location can be empty for an assembly without a file; load skips that case.
                foreach (string assemblyLocation in types.Select(t => t.Assembly.Location).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    documentation.load(assemblyLocation);
                }

                return documentation;
            }

            private void load(string assemblyLocation)
            {
                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    return;
                }

                // The documentation file shares the assembly's name, e.g. "MyArm.dll" pairs with
                // "MyArm.xml".
                string comments = Path.ChangeExtension(assemblyLocation, ".xml");

                if (!File.Exists(comments))
                {
                    return;
                }

                try
                {
                    foreach (XElement member in XDocument.Load(comments).Descendants("member"))
                    {
                        string? name = member.Attribute("name")?.Value;

                        // Only property entries ("P:") matter; types, methods and fields are
                        // skipped.
                        if (name == null || !name.StartsWith("P:", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        XElement? summary = member.Element("summary");

                        if (summary == null)
                        {
                            continue;
                        }

                        string text = render(summary);

                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // The "P:" prefix is dropped so the key matches the declaring type's
                            // full name plus the property name; a later file with the same key
                            // overwrites an earlier one.
                            _summaries[name.Substring(2)] = collapse(text);
                        }
                    }
                }
                catch (Exception)
                {
                    // A documentation file that will not read is no documentation, not a reason to fail the package.
                }
            }

            public string SummaryFor(PropertyInfo property)
            {
                // Keys on the declaring type, so an inherited property finds the base class's
                // documentation.
                string key = $"{property.DeclaringType?.FullName}.{property.Name}";

                return _summaries.GetValueOrDefault(key, string.Empty);
            }

            /// <summary>
            /// A summary's text, with the markup inside it resolved to what it names: a reference without text of
            /// its own becomes the name it refers to, a parameter reference its name, and any other element its
            /// rendered content.
            /// </summary>
            private static string render(XElement element)
                => string.Concat(element.Nodes().Select(node => node switch
                {
                    XText text => text.Value,

                    // A reference with inner text of its own reads as that text; one without reads as the name
                    // it refers to.
                    XElement { Name.LocalName: "see" or "seealso" } and var see when !see.Nodes().Any() => reference(see),
                    XElement { Name.LocalName: "paramref" or "typeparamref" } and var parameter
                        => parameter.Attribute("name")?.Value ?? string.Empty,
                    XElement inner => render(inner),

                    // A comment (`<!-- -->`) or other node holds no text of the summary.
                    _ => string.Empty,
                }));

            private static string reference(XElement see)
                => see.Attribute("langword")?.Value
                    ?? see.Attribute("href")?.Value
                    ?? cref(see.Attribute("cref")?.Value ?? string.Empty);

            /// <summary>
            /// A documentation member name (`T:` namespace and name, `` `1 `` for generic arity) reduced to the
            /// simple name of what it names.
            /// </summary>
            private static string cref(string name)
            {
                // Drops a kind prefix such as "T:" or "M:"; a name without one is used as is.
                if (name.Length > 1 && name[1] == ':')
                {
                    name = name.Substring(2);
                }

                // A method's documentation name carries its signature after the parentheses.
                int arguments = name.IndexOf('(');

                if (arguments >= 0)
                {
                    name = name.Substring(0, arguments);
                }

                int separator = name.LastIndexOf('.');
                // With no dot, separator is -1 and the whole name is kept.
                string terminal = name.Substring(separator + 1);

                // Generic arity follows a backtick.
                int arity = terminal.IndexOf('`');

                // For example "T:Ns.List`1" becomes "List".
                return arity < 0 ? terminal : terminal.Substring(0, arity);
            }

            /// <summary>
            /// Splitting on null separators splits on every whitespace character, so line breaks
            /// and indentation of the XML collapse to single spaces.
            /// </summary>
            private static string collapse(string text)
                => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
