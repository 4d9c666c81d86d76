/*
 * Registers the passkeys plugin with the store platform as both a misc and a widget plugin. It
 * chooses the widget zones to render in from the injected PasskeysSettings, and maps each zone to
 * an admin or a public view component. Across install, uninstall and update it keeps the settings
 * and the active-widget list in step. Install saves default settings and adds the plugin's system
 * name to the active widget list, uninstall deletes the settings and removes that name, and update
 * only ever raises the stored Version.
 */
using MelveVo.Plugin.Misc.Passkeys.Components;
using MelveVo.Plugin.Misc.Passkeys.Components.Admin;
using MelveVo.Plugin.Misc.Passkeys.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Plugin
/// </summary>
public class PasskeysPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    private readonly IWebHelper _webHelper;
    private readonly PasskeysSettings _passkeysSettings;

    #endregion

    #region Ctor

    public PasskeysPlugin(IWebHelper webHelper, PasskeysSettings passkeysSettings)
    {
        _webHelper = webHelper;
        _passkeysSettings = passkeysSettings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configure page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Builds the admin configure URL by appending the PasskeysSettings controller's Configure
        // path directly to the current store location.
        return $"{_webHelper.GetStoreLocation()}Admin/PasskeysSettings/Configure";
    }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    /// <returns>Widget zones</returns>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // The admin customer details zone is listed even when the plugin is disabled, so the admin
        // component still renders.
        var zones = new List<string>()
        {
            AdminWidgetZones.CustomerDetailsBlock
        };
        // Public zones are added only when Enabled is true. With the pop-up flag on, the zones are
        // CustomerDetailsBlock, LoginBottom, BodyEndHtmlTagBefore and AccountNavigationAfter. With
        // it off, RegisterBottom takes BodyEndHtmlTagBefore's place.
        if (_passkeysSettings.Enabled)
        {
            zones.Add(PublicWidgetZones.LoginBottom);

            // The page-end pop-up zone and the register-bottom zone exclude each other, so exactly
            // one of them is registered.
            if (_passkeysSettings.EnablePopUpPageMessage)
                zones.Add(PublicWidgetZones.BodyEndHtmlTagBefore);
            else
                zones.Add(PublicWidgetZones.RegisterBottom);

            zones.Add(PublicWidgetZones.AccountNavigationAfter);
        }
        return Task.FromResult<IList<string>>(zones);
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    /// <returns>View component type</returns>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // A null or blank zone name falls back to the public component instead of reaching the
        // Equals call below.
        if (string.IsNullOrWhiteSpace(widgetZone))
            return typeof(PasskeysPublicViewComponent);
        // Only the customer details zone, compared ignoring case, gets the admin component. Every
        // other zone, including any that is not listed, gets the public one.
        if (widgetZone.Equals(AdminWidgetZones.CustomerDetailsBlock, StringComparison.InvariantCultureIgnoreCase))
            return typeof(PasskeysAdminViewComponent);

        return typeof(PasskeysPublicViewComponent);
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => false;

    /// <summary>
    /// Install plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // The locale step runs before any settings are written.
        await InstallLocaleResources.InstallAsync();
        var settingService = EngineContext.Current.Resolve<ISettingService>();
        // Stamping Version with the current release gives UpdateAsync a baseline for its later
        // comparison.
        await settingService.SaveSettingAsync(new PasskeysSettings
        {
            Enabled = true,
            SolicitationMessagePopUp = "New Speeder: Would you like to try the new secure, and easy way to login to Speeder.com using biometric authenticators such as your phone, biometric laptop, or a security key?",
            EnablePopUpPageMessage = true,
            SerialNumber = "",
            showDebugInfo = false,
            Version = PluginLog.ReleaseVersion,
        });

        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        // The Contains check stops a reinstall from adding a duplicate name. Widget settings are
        // saved only when the list actually changes.
        if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // The string passed here is the resource prefix handed to the locale removal step.
        await InstallLocaleResources.UnInstallAsync("MelveVo.Misc.Passkeys");
        var settingService = EngineContext.Current.Resolve<ISettingService>();
        await settingService.DeleteSettingAsync<PasskeysSettings>();

        // Reverses the install step: the system name is removed and saved only if it is present.
        var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
        //widget settings
        if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(widgetSettings);
        }

        await base.UninstallAsync();
    }

    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();

        var settingService = EngineContext.Current.Resolve<ISettingService>();
        // Reads the settings instance from the container, so the comparison below uses the
        // currently stored Version.
        var settings = EngineContext.Current.Resolve<PasskeysSettings>();

        // Version only moves forward. A stored 3 with release 5 is saved as 5, while a stored 5 or
        // higher writes nothing.
        if (settings.Version < PluginLog.ReleaseVersion)
        {
            settings.Version = PluginLog.ReleaseVersion;
            await settingService.SaveSettingAsync(settings);
        }        
    }
    #endregion
}
