/*
 * Maps URLs to the PasskeysPublic controller's actions. The configure and remove routes carry the
 * language route prefix. The four registration and authentication ceremony routes have none, so
 * their paths stay fixed whatever the language pattern is.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Misc.Passkeys;

public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // A slash is appended so that the prefixed routes below join as pattern, slash, path.
        var lang = GetLanguageRoutePattern();
        lang = lang + "/";

        endpointRouteBuilder.MapControllerRoute("PasskeysConfigure",
             lang + "passkeyspublic/passkeysconfigure",
             new { controller = "PasskeysPublic", action = "PasskeysConfigure" }
         );

        // The final path segment becomes the passkeyId route value passed to the remove action.
        endpointRouteBuilder.MapControllerRoute("PasskeysRemove",
             lang + "passkeyspublic/passkeysremove/{passkeyId}",
             new { controller = "PasskeysPublic", action = "PasskeysRemove" }
         );

        // This route and the three after it omit the language prefix, so clients can call these
        // option-creation and completion endpoints at a constant path.
        endpointRouteBuilder.MapControllerRoute("PasskeysCreateRegistrationOptions",
             "passkeyspublic/createregistrationoptions",
             new { controller = "PasskeysPublic", action = "CreateRegistrationOptions" }
         );

        endpointRouteBuilder.MapControllerRoute("PasskeysCreateAuthenticationOptions",
             "passkeyspublic/createauthenticationoptions",
             new { controller = "PasskeysPublic", action = "CreateAuthenticationOptions" }
         );

        endpointRouteBuilder.MapControllerRoute("PasskeysCompleteRegistration",
             "passkeyspublic/completeregistration",
             new { controller = "PasskeysPublic", action = "CompleteRegistration" }
         );

        endpointRouteBuilder.MapControllerRoute("PasskeysCompleteAuthentication",
             "passkeyspublic/completeauthentication",
             new { controller = "PasskeysPublic", action = "CompleteAuthentication" }
         );

    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 1;
}
