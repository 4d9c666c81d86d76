// Stand-in for the plug-in maker's licence server, which can't be had here: it refuses every request.
// The store's configuration (Passkeys:LicenceServerUrl) points the plug-in at it on this machine.
namespace Nop.Web;

public static class LicenceServerStandIn
{
	public static void MapLicenceServerStandIn(this IEndpointRouteBuilder endpoints) =>
		endpoints.Map("/licence-server/{**action}", (string action) =>
			Results.Json(new { error = $"Refused: this stand-in licence server grants nothing ({action})." }, statusCode: StatusCodes.Status403Forbidden));
}
