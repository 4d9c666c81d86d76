/*
 * Registers WebAuthn.Net against this plugin's DefaultSqlServerContext in several steps. It adds
 * the library's core services and options, its default cookie-backed storage for the registration
 * and authentication ceremonies, a factory that creates one context per request, and a SQL Server
 * credential store. It then returns a builder over the same service collection so the caller can
 * chain further registrations.
 */
using Microsoft.Extensions.DependencyInjection;
using WebAuthn.Net.Configuration.Builder;
using WebAuthn.Net.Configuration.DependencyInjection;
using WebAuthn.Net.Configuration.Options;
using WebAuthn.Net.Services.FidoMetadata.Implementation.FidoMetadataBackgroundIngest;
using WebAuthn.Net.Storage.RegistrationCeremony.Implementation;
using WebAuthn.Net.Storage.AuthenticationCeremony.Implementation;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Storage;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Services.ContextFactory;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Configuration.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds WebAuthn services with the built-in SQL Server storage.
    /// </summary>
    /// <param name="services">The service collection to add services to.</param>
    /// <param name="configure">An action to configure <see cref="WebAuthnOptions"/>.</param>
    public static Builder.ISqlServerWebAuthnBuilder<DefaultSqlServerContext> AddWebAuthnSqlServer(
        this IServiceCollection services,
        Action<WebAuthnOptions>? configure = null,
        Action<IHttpClientBuilder>? configureFidoHttpClientBuilder = null,
        Action<FidoMetadataBackgroundIngestHostedServiceOptions>? configureBackgroundIngest = null,
        Action<DefaultCookieRegistrationCeremonyStorageOptions>? configureRegistration = null,
        Action<DefaultCookieAuthenticationCeremonyStorageOptions>? configureAuthentication = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Core services are registered first, and the builder they return is what the storage
        // registrations attach to. Each optional callback may be null and is passed straight to
        // the library.
        IWebAuthnBuilder<DefaultSqlServerContext> builder = services
            .AddWebAuthnCore<DefaultSqlServerContext>(configure, configureFidoHttpClientBuilder, configureBackgroundIngest)
            .AddDefaultStorages(configureRegistration, configureAuthentication);

        // The factory and the credential storage use the same context type as AddWebAuthnCore.
        // This lets the library resolve both for the context it works with.
        builder
            .AddContextFactory<DefaultSqlServerContext, DefaultSqlServerContextFactory>()
            .AddCredentialStorage<DefaultSqlServerContext, DefaultSqlServerCredentialStorage<DefaultSqlServerContext>>();

        // The returned object is a new wrapper over the same services, not the IWebAuthnBuilder
        // created above.
        return new Builder.SqlServerWebAuthnBuilder<DefaultSqlServerContext>(services);
    }
}
