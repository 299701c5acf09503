namespace Misadex.IntegrationHub.Models.ArmImplementation;

/// <summary>
/// Declares whether an arm writes messages to the data hub (<c>WritesToDataHub = true</c>) or only
/// writes downstream (<c>false</c>). The declaration is inherited by subclasses.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
public sealed class WritesToDataHubAttribute : Attribute
{
    /// <summary>
    /// Because AllowMultiple is false, a class carries at most one declaration, and a subclass
    /// inherits its base class's value.
    /// </summary>
    public WritesToDataHubAttribute(bool writesToDataHub)
    {
        WritesToDataHub = writesToDataHub;
    }

    public bool WritesToDataHub { get; }
}
