using WebAuthn.Net.Configuration.Builder;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Configuration.DependencyInjection.Builder;

/// <summary>
/// WebAuthn builder of the services backed by the store's database
/// </summary>
/// <typeparam name="TContext">Type of the WebAuthn context</typeparam>
public interface ISqlServerWebAuthnBuilder<TContext> : IWebAuthnBuilder<TContext>
    where TContext : DefaultSqlServerContext
{
}
