namespace Misadex.IntegrationHub.Data.Entities
{
    /// <summary>
    /// The kinds of field the configurator of Hub.Management offers for an arm's configuration.
    /// </summary>
    public enum ConfigurationFieldType
    {
        String,
        Topic,
        Integer,
        Boolean,
        OptionList,
    }
}
