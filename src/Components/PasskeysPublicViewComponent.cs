/*
 * Renders the passkey widgets for the public store pages and decides, for each widget zone,
 * whether to show a login button, a customer passkey view, a registration solicitation message or
 * a one-time popup. InvokeAsync runs a chain of early exits: it checks that the plugin is enabled,
 * that the zone is one of four, that the popup cookie is absent, that the license is valid, and
 * then the customer's registration and passkey state. Each exit returns empty content. When the
 * popup is shown, PopUpMessageAsync writes a cookie, and later InvokeAsync calls check that cookie
 * to suppress the popup.
 */
using MelveVo.Plugin.Misc.Passkeys.Helpers;
using MelveVo.Plugin.Misc.Passkeys.Logger;
using MelveVo.Plugin.Misc.Passkeys.Models;
using MelveVo.Plugin.Misc.Passkeys.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Passkeys.Components
{
    [ViewComponent(Name = "PasskeysPublic")]
    public class PasskeysPublicViewComponent : NopViewComponent
    {
        #region Fields

        /// <summary>
        /// The cookie's presence, not its value, is what InvokeAsync tests, so any non-empty value
        /// suppresses the popup.
        /// </summary>
        private const string POPUP_WINDOW_COOKIE_NAME = "melvevo.passkeys.popupwindow";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IPasskeysCredentialService _credentialService;
        private readonly ILocalizationService _localizationService;
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly PasskeysSettings _passkeysSettings;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ILogger _logger;
        /// <summary>
        /// Read once from showDebugInfo in the constructor, so a settings change only takes effect
        /// for later component instances.
        /// </summary>
        private bool _isLoggingToFile;

        #endregion

        #region Ctor

        public PasskeysPublicViewComponent(
            IHttpContextAccessor httpContextAccessor,
            IPasskeysCredentialService passkeysCredentialService,
            ILocalizationService localizationService,
            ICustomerService customerService,
            IWorkContext workContext,
            IStoreContext storeContext,
            PasskeysSettings passkeysSettings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger,
            ILogger logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _credentialService = passkeysCredentialService;
            _localizationService = localizationService;
            _customerService = customerService;
            _workContext = workContext;
            _storeContext = storeContext;
            _passkeysSettings = passkeysSettings;
            _testDataPlugin = testDataPlugin;
            _zendatraLogger = zendatraLogger;
            _logger = logger;

            _isLoggingToFile = _passkeysSettings.showDebugInfo;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Marks the popup as shown for six months. HttpOnly keeps the cookie away from page
        /// scripts, and Secure is set only when the current request arrived over HTTPS.
        /// </summary>
        private void SetCookies()
        {
            var options = new CookieOptions
            {
                HttpOnly = true,
                SameSite = SameSiteMode.Lax,
                Secure = _httpContextAccessor.HttpContext.Request.IsHttps,
                Expires = new DateTimeOffset(DateTime.Now.AddMonths(6))
            };

            var httpContext = _httpContextAccessor.HttpContext;

            // Видаляємо старий cookie, щоб браузер гарантовано його оновив
            httpContext.Response.Cookies.Delete(POPUP_WINDOW_COOKIE_NAME);

            // Встановлюємо новий cookie
            httpContext.Response.Cookies.Append(POPUP_WINDOW_COOKIE_NAME, "true", options);
        }

        /// <summary>
        /// Debug messages go to the file logger only when debug info was enabled at construction;
        /// otherwise they are dropped silently.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (!_isLoggingToFile)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Looks up the popup text for the current language and store. It returns empty content
        /// without setting the cookie when the text is blank, so on later pages the popup checks
        /// run again rather than being suppressed.
        /// </summary>
        public async Task<IViewComponentResult> PopUpMessageAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var workingLanguage = await _workContext.GetWorkingLanguageAsync();

            var solicitationMessage = await _localizationService.GetLocalizedSettingAsync(_passkeysSettings, x => x.SolicitationMessagePopUp, workingLanguage.Id, store.Id);
            if (string.IsNullOrWhiteSpace(solicitationMessage))
                return Content("");

            var model = new SolicitationMessageModel();
            model.SolicitationMessage = solicitationMessage;

            // The cookie is written before the view renders, so the next request with this cookie
            // skips the popup at the cookie check in InvokeAsync.
            SetCookies();

            return await ViewAsync(await ResolveViewPathHelper.GetViewPathAsync("SolicitationMessagePopUp"), model);
        }

        #endregion

        #region Main

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            //check whether the plugin is enabled
            if (!_passkeysSettings.Enabled)
                return Content("");

            if (string.IsNullOrWhiteSpace(widgetZone))
                return Content("");

            // The zone names are compared case-insensitively here, but the later branch tests use
            // ==, so a zone matched here only by case falls through to the popup path.
            if (widgetZone.Equals(PublicWidgetZones.LoginBottom, StringComparison.InvariantCultureIgnoreCase) == false &&
                widgetZone.Equals(PublicWidgetZones.AccountNavigationAfter, StringComparison.InvariantCultureIgnoreCase) == false &&
                widgetZone.Equals(PublicWidgetZones.RegisterBottom, StringComparison.InvariantCultureIgnoreCase) == false &&
                widgetZone.Equals(PublicWidgetZones.BodyEndHtmlTagBefore, StringComparison.InvariantCultureIgnoreCase) == false)
            {
                return Content("");
            }

            // Only the page-end popup zone is gated by the cookie; the login, account and register
            // zones render regardless.
            if (widgetZone.Equals(PublicWidgetZones.BodyEndHtmlTagBefore, StringComparison.InvariantCultureIgnoreCase) == true &&
                !string.IsNullOrEmpty(_httpContextAccessor.HttpContext.Request.Cookies[POPUP_WINDOW_COOKIE_NAME]))
            {
                return Content("");
            }

            await LogAsync($"InvokeAsync. Widget zone: {widgetZone}");

            LicenseStatus licenseStatus = default;

            Exception error = null;
            // A failure in the license lookup is recorded and turns into empty content, so the
            // page still renders.
            try
            {
                licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (error != null)
            {
                // Errors from the error logger itself are swallowed so that logging can never
                // break page rendering.
                try
                {
                    await _logger.ErrorAsync(error.Message, error);
                }
                catch
                {
                }

                return Content("");
            }

            // Only Expired and TrialExpired block output; any other status, including the default
            // value, lets rendering continue.
            if (licenseStatus == LicenseStatus.Expired ||
                licenseStatus == LicenseStatus.TrialExpired)
            {
                await LogAsync($"Not valid license status: {licenseStatus}");

                return Content("");
            }

            // The login button is returned before any customer lookup, so guests see it.
            if (widgetZone == PublicWidgetZones.LoginBottom)
            {
                return await ViewAsync(await ResolveViewPathHelper.GetViewPathAsync("LoginButton"));
            }

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();
            bool isRegistered = await _customerService.IsRegisteredAsync(currentCustomer);

            bool hasPassKey = false;
            // Guests get nothing in every zone except the register zone, which must reach guests
            // who are signing up.
            if (!isRegistered && widgetZone != PublicWidgetZones.RegisterBottom)
                return Content("");

            if (widgetZone == PublicWidgetZones.AccountNavigationAfter)
            {
                return await ViewAsync(await ResolveViewPathHelper.GetViewPathAsync("CustomerPasskey"));
            }

            var store = await _storeContext.GetCurrentStoreAsync();

            #region Check HasPasskey

            // The passkey query runs only for registered customers; for guests hasPassKey stays
            // false, so the register message can still render.
            if (isRegistered)
                hasPassKey = await _credentialService.HasPasskeyAsync(store.Id, currentCustomer.Id);

            // A registered customer who already has a passkey for this store sees neither the
            // register message nor the popup.
            if (hasPassKey)
                return Content("");

            #endregion

            // Unlike the popup path, the register message uses the same localized text but a
            // different view and sets no cookie, so it shows on every visit.
            if (widgetZone == PublicWidgetZones.RegisterBottom)
            {
                var workingLanguage = await _workContext.GetWorkingLanguageAsync();

                var solicitationMessage = await _localizationService.GetLocalizedSettingAsync(_passkeysSettings, x => x.SolicitationMessagePopUp, workingLanguage.Id, store.Id);
                if (string.IsNullOrWhiteSpace(solicitationMessage))
                    return Content("");

                var model = new SolicitationMessageModel();
                model.SolicitationMessage = solicitationMessage;

                return await ViewAsync(await ResolveViewPathHelper.GetViewPathAsync("SolicitationMessage"),model);
            }

            // Only the page-end popup zone reaches this line. For example, a registered customer
            // without a passkey and without the cookie gets the popup and the cookie here; on the
            // next page the cookie holds "true", so the call returns at the cookie check.
            return await PopUpMessageAsync();
        }
        #endregion
    }
}
