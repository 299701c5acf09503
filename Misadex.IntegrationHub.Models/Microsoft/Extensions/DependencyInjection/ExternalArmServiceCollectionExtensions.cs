using System;
using Microsoft.Extensions.DependencyInjection;
using Misadex.IntegrationHub.Models.ArmImplementation;
using Misadex.IntegrationHub.Models.ExternalArms;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Extension methods for registering external ARM implementations with the DI container
/// using the fluent static-configuration builder API.
/// </summary>
public static class ExternalArmServiceCollectionExtensions 
{
    /// <summary>
    /// Registers <typeparamref name="TArm"/> (as singleton) together with an
    /// <see cref="ExternalArmHost{TArm}"/> hosted service.
    /// </summary>
    /// <typeparam name="TArm">Concrete ARM type.</typeparam>
    /// <param name="services">The collection to add registrations to.</param>
    /// <param name="configure">
    ///   A builder delegate.  <c>ArmId</c>, <c>ApiKey</c>, and <c>OrchestratorApiBaseUrl</c> of
    ///   <see cref="ArmStaticConfiguration"/> must be set; they are validated on registration.
    /// </param>
    /// <returns>The same <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddIntegrationHubArm<TArm>( this IServiceCollection services, Action<ArmStaticConfiguration> configure )
        where TArm : class, IArm
    {
        // The delegate runs once, here at registration, not when the host starts.
        ArmStaticConfiguration config = new();
        configure( config );

        // All three checks run before anything is added, so a missing value throws and leaves the
        // collection untouched.
        ArgumentException.ThrowIfNullOrWhiteSpace( config.ArmId, "ArmStaticConfiguration.ArmId" );
        ArgumentException.ThrowIfNullOrWhiteSpace( config.ApiKey, "ArmStaticConfiguration.ApiKey" );
        ArgumentException.ThrowIfNullOrWhiteSpace( config.OrchestratorApiBaseUrl, "ArmStaticConfiguration.OrchestratorApiBaseUrl" );

        // A singleton, so the host and, for publishers, IOrkPublisher share one instance.
        services.AddSingleton<TArm>();
        // The validated config object is captured and passed to the host when hosted services are
        // resolved.
        services.AddHostedService( sp => new ExternalArmHost<TArm>( sp.GetRequiredService<TArm>(), config ) );

        return services;
    }

    /// <summary>
    /// Registers a <see cref="PublisherArm{TConfig}"/> and wires it up as the <see cref="IOrkPublisher"/>
    /// singleton, enabling automatic resource publication to the integration hub.
    /// </summary>
    /// <typeparam name="TConfig">
    ///   Type argument of the <see cref="PublisherArm{TConfig}"/> to register.
    /// </typeparam>
    /// <param name="services">The collection to add registrations to.</param>
    /// <param name="configure">
    ///   Builder delegate – same rules as <see cref="AddIntegrationHubArm{TArm}"/>.
    /// </param>
    /// <returns>The same <see cref="IServiceCollection"/> for chaining.</returns>
    public static IServiceCollection AddIntegrationHubPublisher<TConfig>( this IServiceCollection services,  Action<ArmStaticConfiguration> configure)
        where TConfig : class
    {
        services.AddIntegrationHubArm<PublisherArm<TConfig>>( configure );
        // Forwarding to the registered arm keeps publisher and hosted arm one object; registering
        // the type directly would create a second.
        services.AddSingleton<IOrkPublisher>( sp => sp.GetRequiredService<PublisherArm<TConfig>>() );
        return services;
    }
}
