/*
 * Serves the admin settings page for the passkeys plugin. GET Configure loads PasskeysSettings for
 * the active store scope and maps them to a model. It adds per-language popup texts, per-store
 * override flags and licence data from TestDataPlugin, then renders the view. POST Configure saves
 * global, store-overridable and localized values, clears the settings caches, refreshes
 * registration and re-renders through GET Configure. The remaining actions clear or download the
 * log file or request a trial extension, and they return to Configure by redirect when no file is
 * sent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Controllers
{
    public class PasskeysSettingsController : BaseAdminController
    {
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly Nop.Core.IStoreContext _storeContext;
        private readonly TestDataPlugin _testData;
        /// <summary>
        /// Gate for DebugLogAsync. The constructor sets it to false, and while it is false
        /// DebugLogAsync returns without writing anything.
        /// </summary>
        private bool showDebugInfo;
        private readonly Logger.ZENDATRALogger _logger;
        /// <summary>
        /// Static, so the flag is shared by every controller instance for the life of the process.
        /// Locale resources are therefore updated on the first GET Configure only.
        /// </summary>
        private static bool localeResourcesInitialized;

        public PasskeysSettingsController(
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            Nop.Core.IStoreContext storeContext,
            TestDataPlugin testDataPlugin,
            Logger.ZENDATRALogger zendatraLogger)
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _testData = testDataPlugin;
            showDebugInfo = false;
            _logger = zendatraLogger;
        }

        private async Task DebugLogAsync(string message)
        {
            if (!showDebugInfo)
            {
                return;
            }
            await _logger.LogMessageAsync(message);
        }

        private void ShowError(string message, bool customizable = true)
        {
            _notificationService.ErrorNotification(message, customizable);
        }

        private void ShowMessage(string message, bool customizable = true)
        {
            _notificationService.SuccessNotification(message, customizable);
        }

        private string GetViewPath(string name)
        {
            // The path is built by plain concatenation: GetViewPath("Configure") yields
            // PASSKEYS_VIEW + "PluginsTemplate/Configure" + RAZOR_EXTENSION.
            return Constants.PASSKEYS_VIEW + "PluginsTemplate/" + name + Constants.RAZOR_EXTENSION;
        }

        private async Task DisplayMessageForLicTrialApi()
        {
            string msg = await _testData.GetMessageAboutLicenceAsync();
            // A null or empty licence message means there is nothing to report. Any other text is
            // queued as an error notification.
            if (!String.IsNullOrEmpty(msg))
            {
                ShowError(msg, true);
            }
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Configure()
        {
            if (!localeResourcesInitialized)
            {
                await
                    Logger.InstallLocaleResources.UpdateAsync();
                localeResourcesInitialized = true;
            }
            
            //load settings for the active store scope
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var pluginSettings =
                await _settingService.LoadSettingAsync<PasskeysSettings>(storeScope);
            var model = pluginSettings.ToSettingsModel<PasskeysSettingsModel>();
            model.ActiveStoreScopeConfiguration = storeScope;

            model.LicenseStatus = await _testData.GetLicenseStatusAsync();
            model.StoreUrl = await _testData.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testData.GetTrialPeriodEnd();

            //Localization
            await AddLocalesAsync<PasskeysSettingsModel.PasskeysSettingsLocalizedModel>(_languageService, model.Locales, async (locale, languageId) =>
            {
                // Runs once per language in model.Locales, filling each entry with the popup text
                // stored for that language.
                locale.SolicitationMessagePopUp = await _localizationService.GetLocalizedSettingAsync(pluginSettings, x => x.SolicitationMessagePopUp, languageId, 0, false, false);
            });

            // Override flags only matter when a single store is selected. With scope 0 they keep
            // their default values.
            if (storeScope > 0)
            {
                //overriding
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(pluginSettings, x => x.Enabled, storeScope);
                model.EnablePopUpPageMessage_OverrideForStore = await _settingService.SettingExistsAsync(pluginSettings, x => x.EnablePopUpPageMessage, storeScope);
                model.SolicitationMessagePopUp_OverrideForStore = await _settingService.SettingExistsAsync(pluginSettings, x => x.SolicitationMessagePopUp, storeScope);
            }

            await DisplayMessageForLicTrialApi();
            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Configure(PasskeysSettingsModel model)
        {
            // Calling GET Configure here rebuilds the model from stored settings, so the posted
            // edits are not echoed back. ModelState errors are still available to the view.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for the active store scope
            int storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var pluginSettings =
                await _settingService.LoadSettingAsync<PasskeysSettings>(storeScope);

            // Copies the model's fields onto the loaded settings object, so the save calls below
            // see the edited values.
            pluginSettings = model.ToSettings(pluginSettings);

            // Normalises the serial: null or empty becomes "", and "  X1  " becomes "X1".
            pluginSettings.SerialNumber = String.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            // showDebugInfo and SerialNumber are saved with store id 0, so they are global
            // whatever the scope. The cache is left alone here because it is cleared once after
            // all saves.
            await _settingService.SaveSettingAsync(pluginSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(pluginSettings, x => x.SerialNumber, 0, false);


            // With scope 0 or a checked override box, the value is stored for that scope.
            // Otherwise the store-specific row is removed, so the store falls back to the global
            // value.
            await _settingService.SaveSettingOverridablePerStoreAsync(pluginSettings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(pluginSettings, x => x.EnablePopUpPageMessage, model.EnablePopUpPageMessage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(pluginSettings, x => x.SolicitationMessagePopUp, model.SolicitationMessagePopUp_OverrideForStore, storeScope, false);
            // Each language's popup text is saved as its own localized setting value.
            foreach (var localized in model.Locales)
            {
                await
                    _localizationService.SaveLocalizedSettingAsync(pluginSettings,
                        x => x.SolicitationMessagePopUp,
                        localized.LanguageId,
                        localized.SolicitationMessagePopUp);
            }
            
            //now clear settings cache
            await _settingService.ClearCacheAsync();
            // The dictionary cache entry is removed as well as the setting cache. Without this,
            // the next LoadSettingAsync could return values from before the save.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Registration is refreshed after the new serial number has been persisted, and before
            // the success notice is queued.
            await _testData.RefreshRegisterAsync();

            string okMessage = await _localizationService.GetResourceAsync("Config.Saved.OK");
            ShowMessage(okMessage, true);
            // Returns the rendered view rather than a redirect, so the success notice appears in
            // this response. GET Configure also re-adds any licence message.
            return await Configure();
        }


        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public IActionResult ClearLogFile()
        {
            _logger.ClearLogFile();
            // Redirects to GET Configure in the admin area, which re-reads settings and shows the
            // page again.
            return RedirectToAction("Configure", "PasskeysSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> GetLogFile()
        {
            var bytes = await _logger.ReadAllBytesAsync();
            // Null bytes are treated as "no log available" and lead to a redirect. Otherwise the
            // download is named after the file-name part of the log path.
            if (bytes != null)
            {
                return File(bytes, "text/plain", Path.GetFileName(_logger.GetLogFilePath()));
            }
            return RedirectToAction("Configure", "PasskeysSettings", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> ExtendTrial()
        {
            bool wasExtended = await _testData.RenewTrialPeriodAsync();
            if (!wasExtended)
            {
                // On failure, debug text is written only when showDebugInfo is true. Each reported
                // error becomes a separate error notification.
                await DebugLogAsync(_testData.GetDebug());
                if (_testData.HasErrors())
                {
                    foreach (string err in _testData.GetErrors())
                    {
                        ShowError(err, true);
                    }
                }
            }
            else
            {
                // The string is passed directly as the notification text. Unlike the save message,
                // it is not looked up through GetResourceAsync.
                ShowMessage("Logic.Trial.Extended", true);
            }
            return RedirectToAction("Configure", "PasskeysSettings", new { area = AreaNames.ADMIN });
        }
    }
}
