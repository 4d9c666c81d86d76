using Microsoft.AspNetCore.Http;
using WebAuthn.Net.Services.Context;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Services.ContextFactory;

/// <summary>
/// Creates default SQL Server-backed WebAuthn contexts for each request.
/// </summary>
public class DefaultSqlServerContextFactory : IWebAuthnContextFactory<DefaultSqlServerContext>
{
    /// <summary>
    /// Creates a request-scoped SQL Server WebAuthn context.
    /// </summary>
    /// <param name="httpContext">Current HTTP context.</param>
    /// <param name="cancellationToken">A cancellation token.</param>
    public virtual Task<DefaultSqlServerContext> CreateAsync(
        HttpContext httpContext, 
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.FromResult(new DefaultSqlServerContext(httpContext));
    }
}
