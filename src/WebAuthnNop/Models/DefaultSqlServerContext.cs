/*
 * A WebAuthn context that only carries the current HttpContext. Commit does nothing beyond
 * checking cancellation, and disposal runs an overridable core step that is empty by default.
 */
using Microsoft.AspNetCore.Http;
using WebAuthn.Net.Models.Abstractions;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;

public class DefaultSqlServerContext : IWebAuthnContext
{
    public DefaultSqlServerContext(HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(httpContext);
        HttpContext = httpContext;
    }

    public HttpContext HttpContext { get; }

    /// <summary>
    /// Throws OperationCanceledException if the token is already cancelled, and otherwise completes
    /// at once. Derived types can override this to do real commit work.
    /// </summary>
    public virtual Task CommitAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore();
        // SuppressFinalize is called after the core dispose, following the standard async-dispose
        // pattern for derived types.
        GC.SuppressFinalize(this);
    }

    protected virtual ValueTask DisposeAsyncCore()
    {
        return ValueTask.CompletedTask;
    }
}
