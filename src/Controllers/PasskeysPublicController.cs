/*
 * Serves the storefront passkey endpoints: a page listing the current customer's passkeys, removal
 * of one passkey, and the two WebAuthn ceremonies, registration and username-less login. Each
 * ceremony is split into a "create options" request and a "complete" request. The begin step
 * stores the ceremony id in session, and for registration the customer id too. The complete step
 * reads those values back, so both requests must run in the same session and in that order.
 * Successful login turns the assertion's 4-byte user handle into a customer id, checks the
 * account's state, resets its login counters and signs the customer in.
 */
using System.Threading;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using MelveVo.Plugin.Misc.Passkeys.Factories;
using MelveVo.Plugin.Misc.Passkeys.Models;
using MelveVo.Plugin.Misc.Passkeys.Services;
using MelveVo.Plugin.Misc.Passkeys.ViewModels;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Http.Extensions;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Web.Controllers;
using Nop.Web.Framework.DependencyInjection;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services.Seo;
using WebAuthn.Net.Models.Protocol.Json.AuthenticationCeremony.VerifyAssertion;
using WebAuthn.Net.Models.Protocol.Json.RegistrationCeremony.CreateCredential;
using WebAuthn.Net.Services.AuthenticationCeremony;
using WebAuthn.Net.Services.AuthenticationCeremony.Models.CreateOptions;
using WebAuthn.Net.Services.AuthenticationCeremony.Models.VerifyAssertion;
using WebAuthn.Net.Services.Context;
using WebAuthn.Net.Services.RegistrationCeremony;
using WebAuthn.Net.Services.RegistrationCeremony.Models.CreateCredential;
using WebAuthn.Net.Services.RegistrationCeremony.Models.CreateOptions;
using WebAuthn.Net.Storage.AuthenticationCeremony;
using Nop.Core.Domain.Stores;
using MelveVo.Plugin.Misc.Passkeys.Logger;
using MelveVo.Plugin.Misc.Passkeys.Helpers;

namespace MelveVo.Plugin.Misc.Passkeys.Controllers;

/// <summary>
/// ASP.NET Core applies this antiforgery check to every non-GET action. The JSON endpoints below
/// also carry ValidateAntiForgeryToken, so script-driven posts must send the token as well.
/// </summary>
[AutoValidateAntiforgeryToken]
public class PasskeysPublicController : BasePublicController
{
    private readonly ICustomerPasskeysModelFactory
        _customerPasskeysModelFactory;

    private readonly IPasskeysCredentialService
        _passkeysCredentialService;

    private readonly IRegistrationCeremonyService
        _registrationCeremonyService;

    private readonly IAuthenticationCeremonyService
        _authenticationCeremonyService;

    /// <summary>
    /// Used only in CompleteAuthentication, to delete a finished authentication ceremony through a
    /// context created by _webAuthnContextFactory.
    /// </summary>
    private readonly IAuthenticationCeremonyStorage<DefaultSqlServerContext>
        _authenticationCeremonyStorage;

    private readonly IWebAuthnContextFactory<DefaultSqlServerContext>
        _webAuthnContextFactory;

    private readonly ICustomerRegistrationService
        _customerRegistrationService;

    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;

    private readonly ICustomerService _customerService;

    private readonly PasskeysSettings _passkeysSettings;

    /// <summary>
    /// Read once from the settings in the constructor. LogMessagesAsync checks it, so no debug
    /// logging happens when it is false.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public PasskeysPublicController(
        ICustomerPasskeysModelFactory
            customerPasskeysModelFactory,
        IPasskeysCredentialService passkeysCredentialService,
        IRegistrationCeremonyService
            registrationCeremonyService,
        IAuthenticationCeremonyService
            authenticationCeremonyService,
        IAuthenticationCeremonyStorage
            <DefaultSqlServerContext>
            authenticationCeremonyStorage,
        IWebAuthnContextFactory<DefaultSqlServerContext>
            webAuthnContextFactory,
        ICustomerRegistrationService
            customerRegistrationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        ICustomerService customerService,
        PasskeysSettings passkeysSettings,
        ZENDATRALogger zendatraLogger)
    {
        _customerPasskeysModelFactory = customerPasskeysModelFactory;
        _passkeysCredentialService = passkeysCredentialService;
        _registrationCeremonyService = registrationCeremonyService;
        _authenticationCeremonyService = authenticationCeremonyService;
        _authenticationCeremonyStorage = authenticationCeremonyStorage;
        _webAuthnContextFactory = webAuthnContextFactory;
        _customerRegistrationService = customerRegistrationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _customerService = customerService;
        _passkeysSettings = passkeysSettings;

        _showDebugInfo = _passkeysSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// True when the customer is in the registered role. Guests fail this check, which is what
    /// drives the Challenge responses below.
    /// </summary>
    protected async Task<bool> IsCurrentUserRegisteredAsync(
        Customer customer)
    {
        return await _customerService.IsRegisteredAsync(customer);
    }

    private async Task
        <bool> IsCurrentUserAuthenticatedAsync(
        Customer customer)
    {
        // Also refuses impersonated sessions: while an admin impersonates a customer,
        // OriginalCustomerIfImpersonated is non-null. This stops the registration ceremony from
        // adding a passkey to the impersonated account.
        return _workContext.OriginalCustomerIfImpersonated == null && await IsCurrentUserRegisteredAsync(customer);
    }

    /// <summary>
    /// Chooses the user name sent into the registration ceremony. Email is used first, then
    /// username, then the customer GUID as text. For example, a customer with no email and username
    /// "shopper1" yields "shopper1", and one with neither yields the GUID string.
    /// </summary>
    private static string GetPublicUserName(Customer customer)
    {
        if (!string.IsNullOrEmpty(customer.Email))
            return customer.Email;

        if (string.IsNullOrEmpty(customer.Username))
            return customer.CustomerGuid.ToString();

        return customer.Username;
    }

    /// <summary>
    /// Does nothing when debug info is off. Some callers also test _showDebugInfo first, which only
    /// skips building the interpolated message.
    /// </summary>
    private async Task LogMessagesAsync(string message)
    {
        if (_showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    [HttpsRequirement(false)]
    public async Task<IActionResult> PasskeysConfigure()
    {
        Customer customer = await _workContext
            .GetCurrentCustomerAsync();

        Store store = await _storeContext.GetCurrentStoreAsync();

        // Guests receive a Challenge instead of the page.
        if (!await IsCurrentUserRegisteredAsync(customer))
        {
            return Challenge();
        }

        // The model is built for the customer and the current store, so the listing is scoped per
        // store.
        CustomerPasskeysModel model =
            await _customerPasskeysModelFactory
                .PrepareCustomerPasskeysModelAsync(
                    customer.Id, store.Id);

        string viewPath = await ResolveViewPathHelper.GetViewPathAsync("Passkeys");

        return View(viewPath, model);
    }

    [HttpPost]
    [HttpsRequirement(false)]
    public async Task<IActionResult> PasskeysRemove(int passkeyId)
    {
        Customer customer = await _workContext
            .GetCurrentCustomerAsync();

        Store store = await _storeContext.GetCurrentStoreAsync();

        if (!await IsCurrentUserRegisteredAsync(customer))
        {
            return Challenge();
        }

        // The lookup may return null for an unknown id; the next check handles that case.
        PasskeysCredentialRecord? passkey = await _passkeysCredentialService
                .GetPasskeysCredentialRecordByIdAsync(
                    passkeyId);

        // Deletes only a passkey owned by this customer in this store. An id that is unknown or
        // belongs to someone else is ignored silently, and the redirect happens either way.
        if (passkey is not null &&
            passkey.CustomerId == customer.Id &&
            passkey.StoreId == store.Id)
        {
            await _passkeysCredentialService
                .DeletePasskeysCredentialRecordAsync(
                    passkey);
        }

        return RedirectToRoute("PasskeysConfigure");
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult>
        CreateRegistrationOptions(
        [FromBody] CreateRegistrationOptionsViewModel model,
        CancellationToken cancellationToken)
    {
        // A null body throws before model validation runs, rather than producing a 400 response.
        ArgumentNullException.ThrowIfNull(model);

        cancellationToken.ThrowIfCancellationRequested();
        // Used only to measure the time logged after BeginCeremonyAsync.
        DateTime startTime = DateTime.UtcNow;
        await LogMessagesAsync("CreateRegistrationOptions");

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        Customer customer = await _workContext
            .GetCurrentCustomerAsync();

        // Requires a registered customer who is not being impersonated; otherwise the request is
        // rejected with a generic error.
        if (!await IsCurrentUserAuthenticatedAsync(customer))
        {
            ModelState.AddModelError(
                string.Empty, "User is not authenticated.");

            return BadRequest(ModelState);
        }

        await LogMessagesAsync(
            $"User Id: {customer.Id}");

        Store store = await _storeContext
            .GetCurrentStoreAsync();

        await LogMessagesAsync("Store retrieved");
        // The request carries the customer id, the name from GetPublicUserName and the store name.
        // The result supplies the ceremony id and the options sent back to the client.
        var result = await _registrationCeremonyService
            .BeginCeremonyAsync(HttpContext,
                model.ToBeginCeremonyRequest(
                    customer.Id,
                    GetPublicUserName(customer),
                    store.Name),
                cancellationToken);

        double processTime = (DateTime.UtcNow - startTime).TotalMilliseconds;

        if (_showDebugInfo)
        {
            await LogMessagesAsync($"Registration ceremony began with ID: {result.RegistrationCeremonyId} in {processTime} milliseconds.");
        }

        // Both session values are overwritten on each call, so only the most recent registration
        // ceremony in a session can be completed.
        await HttpContext.Session.SetAsync<string>(
            PasskeysDefaults
                .RegistrationCeremony,
            result.RegistrationCeremonyId);

        await HttpContext.Session.SetAsync<int>(
            PasskeysDefaults
                .RegistrationCeremonyCustomerId,
            customer.Id);

        // Only the options are returned; the ceremony id stays server-side in session.
        return Ok(result.Options);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult>
    CompleteRegistration(
    [FromBody] RegistrationResponseJSON model,
    CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();
        await LogMessagesAsync($"CompleteRegistration. Model Id: {model.Id}");

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        Customer customer = await _workContext
            .GetCurrentCustomerAsync();

        if (!await IsCurrentUserAuthenticatedAsync(customer))
        {
            ModelState.AddModelError(
                string.Empty, "User is not authenticated.");

            return BadRequest(ModelState);
        }

        // The customer id saved at the begin step must equal the current customer. This rejects a
        // completion after the session's signed-in customer has changed.
        if (await HttpContext.Session
            .GetAsync<int>(
            PasskeysDefaults
            .RegistrationCeremonyCustomerId)
            != customer.Id)
        {
            ModelState.AddModelError(
                string.Empty, "User is not authenticated.");

            return BadRequest(ModelState);
        }

        string? registrationCeremonyId =
            await HttpContext.Session
                .GetAsync<string>(
                    PasskeysDefaults
                        .RegistrationCeremony);

        if (_showDebugInfo)
        {
            await LogMessagesAsync($"Retrieved registration ceremony ID: {registrationCeremonyId}");
        }

        // A missing or blank ceremony id means the begin step did not run in this session, or the
        // ceremony was already completed.
        if (string.IsNullOrWhiteSpace(
                registrationCeremonyId))
        {
            ModelState.AddModelError(
                string.Empty, "User is not authenticated.");

            return BadRequest(ModelState);
        }

        // Verification uses the ceremony id from session and the client's credential response as
        // given in the request body.
        var result = await _registrationCeremonyService
            .CompleteCeremonyAsync(HttpContext,
                new CompleteRegistrationCeremonyRequest(
                    registrationCeremonyId,
                    null,
                    model),
                cancellationToken);

        // Every failure in this action returns the same generic message, so the response does not
        // reveal which check failed.
        if (result.HasError)
        {
            ModelState.AddModelError(
                string.Empty, "User is not authenticated.");

            return BadRequest(ModelState);
        }

        // Both keys are cleared only after success. Repeating the completion then fails at the
        // blank-id check above.
        await HttpContext.Session
            .RemoveAsync(PasskeysDefaults
                .RegistrationCeremony);

        await HttpContext.Session
            .RemoveAsync(PasskeysDefaults
                .RegistrationCeremonyCustomerId);

        return Ok();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult>
        CreateAuthenticationOptions(
        [FromBody] UsernamelessAuthenticationViewModel model,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        await LogMessagesAsync("CreateAuthenticationOptions");

        // No customer check happens here, because this is username-less login and the visitor is
        // usually a guest.
        var result = await _authenticationCeremonyService
            .BeginCeremonyAsync(HttpContext,
                model.ToBeginCeremonyRequest(),
                cancellationToken);

        // Only the ceremony id is stored, since the customer is not known until the assertion is
        // verified.
        await HttpContext.Session.SetAsync<string>(
            PasskeysDefaults.
                AuthenticationCeremony,
            result.AuthenticationCeremonyId);

        return Ok(result.Options);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult>
        CompleteAuthentication(
        [FromBody] AuthenticationResponseJSON model,
        [FromQuery] string returnUrl,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(model);
        cancellationToken.ThrowIfCancellationRequested();
        await LogMessagesAsync($"CompleteAuthentication Model Id: {model.Id}");

        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        string? authenticationCeremonyId =
            await HttpContext.Session
                .GetAsync<string>(
                    PasskeysDefaults
                        .AuthenticationCeremony);

        if (_showDebugInfo)
        {
            await LogMessagesAsync($"CompleteAuthentication authenticationCeremonyId Id: {authenticationCeremonyId}");
        }

        // A missing id means there is no started ceremony in this session, so the request is
        // rejected.
        if (string.IsNullOrWhiteSpace(authenticationCeremonyId))
        {
            ModelState.AddModelError(string.Empty,
                "Failed to login");

            return BadRequest(ModelState);
        }

        var result = await _authenticationCeremonyService
            .CompleteCeremonyAsync(HttpContext,
                new CompleteAuthenticationCeremonyRequest(
                    authenticationCeremonyId,
                    model),
                    cancellationToken);

        // A failed assertion leaves the session key and stored ceremony in place.
        if (result.HasError)
        {
            ModelState.AddModelError(string.Empty,
                "Invalid username or password");

            return BadRequest(ModelState);
        }

        // After verification, the ceremony is removed from both session and WebAuthn storage, so
        // the same ceremony cannot be completed twice. This happens before the user-handle and
        // account checks, so a later rejection still uses up the ceremony. The null-forgiving
        // operator is safe here because the id was already checked for blank.
        await HttpContext.Session
            .RemoveAsync(PasskeysDefaults
                .AuthenticationCeremony);

        // The context is created only for this delete and is disposed as soon as the block ends.
        await using (var webAuthnContext =
            await _webAuthnContextFactory
                .CreateAsync(HttpContext,
                    cancellationToken))
        {
            await _authenticationCeremonyStorage
                .RemoveAsync(webAuthnContext,
                    authenticationCeremonyId!,
                    cancellationToken);
        }

        byte[] userHandle = result.Ok.UserHandle;
        // The user handle must be exactly 4 bytes, the size of an Int32. Any other length or a
        // null handle is rejected with the generic login error.
        if (userHandle == null || userHandle.Length != 4)
        {
            ModelState.AddModelError(
                string.Empty, "Invalid username or password");

            return BadRequest(ModelState);
        }

        // BitConverter uses the platform's byte order. On little-endian hardware, bytes 2A 00 00
        // 00 give customer id 42.
        int customerId = BitConverter
            .ToInt32(userHandle,
                 0);

        Customer? customer = await _customerService
            .GetCustomerByIdAsync(customerId);

        // The login is refused if the customer is missing, deleted, inactive or not registered, or
        // if CannotLoginUntilDateUtc is still in the future. All of these return the same message.
        if (customer == null ||
            customer.Deleted ||
            !customer.Active ||
            !await _customerService
                .IsRegisteredAsync(customer) ||
           (customer.CannotLoginUntilDateUtc.HasValue &&
           customer.CannotLoginUntilDateUtc.Value >
            DateTime.UtcNow))
        {
            ModelState.AddModelError(
                string.Empty, "Invalid username or password");

            return BadRequest(ModelState);
        }

        // Clears the lockout state and the forced re-login flag, as a successful login should, and
        // stamps the login time before saving.
        customer.FailedLoginAttempts = 0;
        customer.CannotLoginUntilDateUtc = null;
        customer.RequireReLogin = false;
        customer.LastLoginDateUtc = DateTime.UtcNow;
        await _customerService.UpdateCustomerAsync(customer);

        // Runs only after the customer record has been saved with the reset counters.
        await _customerRegistrationService
            .SignInCustomerAsync(customer, string.Empty);

        // Keeps only local return URLs. An empty value, or an absolute URL to another host, is
        // replaced by the Homepage route. A value such as "/cart" passes through unchanged.
        if (string.IsNullOrEmpty(returnUrl) ||
            !Url.IsLocalUrl(returnUrl))
        {
            returnUrl = Url.RouteUrl("Homepage");
        }

        // The client gets JSON rather than a redirect, so the page script must navigate to
        // returnUrl itself.
        return Ok(new
        {
            hasError = false,
            returnUrl = returnUrl,
            message = "Success"
        });
    }
}
