using System;
using System.Collections.Generic;

namespace Misadex.IntegrationHub.Data.Entities
{
    /// <summary>
    /// What <c>ArmPackageInspector</c> read from a package or from an external arm type's description.
    /// </summary>
    public class ArmPackageInfo
    {
        public Version Version { get; set; } = new Version();

        /// <summary>
        /// The executable the host starts; empty for a description.
        /// </summary>
        public string EntryAssembly { get; set; } = string.Empty;

        public bool DescribesExternalArmType { get; set; }

        public int FileCount { get; set; }

        public long SizeBytes { get; set; }

        /// <summary>
        /// The full name of the configuration class the fields were derived from.
        /// </summary>
        public string ConfigurationType { get; set; } = string.Empty;

        public List<DerivedConfigurationField> Fields { get; set; } = [];

        /// <summary>
        /// What the configuration class declares with <c>[WritesToDataHub]</c>; <c>null</c> where its models do not
        /// know the attribute.
        /// </summary>
        public bool? WritesToDataHub { get; set; }

        public ArmTypeDeclaration? ArmType { get; set; }

        public List<string> Warnings { get; set; } = [];
    }
}
