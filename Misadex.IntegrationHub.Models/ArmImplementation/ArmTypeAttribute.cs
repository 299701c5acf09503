using System;

namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Marks an <see cref="IArm" /> implementation with its type key and descriptive metadata.
/// The key is a stable, unique reference used elsewhere for discovery and routing; the
/// remaining fields are human-readable.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ArmTypeAttribute(string key) : Attribute
{
    /// <summary>
    /// The unique, stable type key for this ARM type.
    /// </summary>
    public string Key { get; } = key;
    
    /// <summary>
    /// The ARM type name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    
    /// <summary>
    /// Summary of the ARM type task.
    /// </summary>
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// The ARM type author.
    /// </summary>
    public string Author { get; set; } = string.Empty;
}
