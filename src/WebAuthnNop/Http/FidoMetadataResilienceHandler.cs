using System.Diagnostics;
using System.Net;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Http;

/// <summary>
/// Inner handler that catches transport errors from the FIDO MDS HTTP call and returns
/// <c>200 OK</c> with an empty body instead of propagating the exception.
/// WebAuthn.Net treats an empty body as “keep last good cache and reschedule” inside <c>BlobRefreshServicePartial</c>,
/// so any previously loaded blob data remains intact.
/// DNS failures (<c>HttpRequestException</c>) and timeouts (<c>TaskCanceledException</c>/<c>OperationCanceledException</c>)
/// are all transient and should not crash the background service loop.
/// </summary>
public sealed class FidoMetadataResilienceHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        try
        {
            HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

            if (response.StatusCode == HttpStatusCode.TooManyRequests
                || (int)response.StatusCode >= 500)
            {
                Trace.TraceWarning(
                    "FIDO MDS returned HTTP {0} for request {1}; returning empty body to keep existing cache.",
                    (int)response.StatusCode,
                    request.RequestUri);

                response.Dispose();

                return CreateEmptyOkResponse();
            }

            return response;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Propagate genuine task cancellation (host is shutting down).
            throw;
        }
        catch (Exception ex)
        {
            // Catches HttpRequestException (DNS resolution / connection failure),
            // TaskCanceledException (HttpClient.Timeout), and any other transport error,
            // returning empty body so WebAuthn.Net keeps its cached data and tries again at TTL.
            Trace.TraceWarning(
                "FIDO MDS HTTP call failed ({0}: {1}); returning empty body to keep existing cache.",
                request.RequestUri,
                ex.Message);

            return CreateEmptyOkResponse();
        }
    }

    private static HttpResponseMessage CreateEmptyOkResponse() =>
        new(HttpStatusCode.OK) { Content = new StringContent(string.Empty) };
}
