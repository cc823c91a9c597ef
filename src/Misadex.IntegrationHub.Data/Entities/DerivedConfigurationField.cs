using System.Collections.Generic;

namespace Misadex.IntegrationHub.Data.Entities
{
    /// <summary>
    /// One field of an arm's configuration, derived from a property of its configuration class.
    /// </summary>
    public class DerivedConfigurationField
    {
        public string Name { get; set; } = string.Empty;

        public ConfigurationFieldType Type { get; set; }

        /// <summary>
        /// The choices of an option list, keyed by the value stored; <c>null</c> for any other type.
        /// </summary>
        public Dictionary<string, string>? Options { get; set; }

        public bool Mandatory { get; set; }

        /// <summary>
        /// The property's summary from the XML documentation; empty where it has none.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        public int SortOrder { get; set; }
    }
}
