// Stand-in for the hub's models package (Misadex.IntegrationHub.Models), which no registry serves: the names
// misadex-arm's inspector reads and stubs/ExampleArm uses, with no hub behind them.
using System;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

public interface IArm
{
}

public interface IArmConfiguration
{
}

/// <summary>
/// Declares the arm type a configuration class, or an arm, belongs to.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ArmTypeAttribute(string key) : Attribute
{
    public string Key { get; } = key;

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Author { get; set; }
}

/// <summary>
/// Says whether the arm stores what it receives in the DataHub.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class WritesToDataHubAttribute(bool writes) : Attribute
{
    public bool Writes { get; } = writes;
}

public class PeriodicArmBaseConfig : IArmConfiguration
{
}

public abstract class PeriodicArmBase<TConfig> : IArm where TConfig : PeriodicArmBaseConfig
{
}

/// <summary>
/// Starts an arm. With no hub to connect to, it creates the arm and returns.
/// </summary>
public static class ArmEntryPoint<TArm> where TArm : IArm, new()
{
    public static int Run(string[] args)
    {
        _ = new TArm();
        return 0;
    }
}
