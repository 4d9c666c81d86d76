/*
 * Carries the service collection so the caller of AddWebAuthnSqlServer can keep adding
 * registrations after setup.
 */
using Microsoft.Extensions.DependencyInjection;
using WebAuthn.Net.Configuration.Builder;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Configuration.DependencyInjection.Builder;

/// <summary>
/// TContext must be DefaultSqlServerContext or a type derived from it.
/// </summary>
public class SqlServerWebAuthnBuilder<TContext> : ISqlServerWebAuthnBuilder<TContext>
    where TContext : DefaultSqlServerContext
{
    public SqlServerWebAuthnBuilder(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Services = services;
    }

    public IServiceCollection Services { get; }
}
