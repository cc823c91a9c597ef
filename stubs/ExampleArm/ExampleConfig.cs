using Misadex.IntegrationHub.Models.ArmImplementation;

namespace ExampleArm;

/// <summary>
/// What the example arm is configured with.
/// </summary>
[ArmType("example.arm", Name = "Example arm", Description = "Copies records from a source to a topic.")]
[WritesToDataHub(true)]
public class ExampleConfig : PeriodicArmBaseConfig
{
    /// <summary>
    /// The address the records are read from.
    /// </summary>
    public required string SourceUrl { get; set; }

    /// <summary>
    /// The topic the records are written to.
    /// </summary>
    public string OutputTopic { get; set; } = "";

    /// <summary>
    /// How many records are copied at most each period.
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Reads the records without writing them.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>
    /// Whether a record is added to the topic or replaces the one before it.
    /// </summary>
    public WriteMode Mode { get; set; }
}

/// <summary>
/// How a record is written.
/// </summary>
public enum WriteMode
{
    /// <summary>Added after the others.</summary>
    Append,

    /// <summary>Replaces the record before it.</summary>
    Replace,
}
