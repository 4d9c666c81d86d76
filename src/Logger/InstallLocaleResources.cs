/*
 * Registers the plugin's locale strings with the host's localization service and removes them
 * again. Resources builds a new dictionary on every read: a few keys are written out in full, and
 * the rest are built from the PUBLIC and ADMIN prefixes. InstallAsync passes that whole dictionary
 * to AddOrUpdateLocaleResourceAsync in one call, and UpdateAsync simply runs the same install.
 * UnInstallAsync deletes by the keys of a freshly built dictionary. Install and removal both read
 * this one table, so a key added there is installed and removed without any other list to keep in
 * step.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.Passkeys.Logger;

/// <summary>
/// Adds and removes the plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    #region Fields

    /// <summary>
    /// Prefix for storefront strings, joined by plain concatenation. For example, PUBLIC + "SignIn"
    /// gives "MelveVo.Plugin.Misc.Passkeys.Public.SignIn", so the trailing dot must stay.
    /// </summary>
    private const string PUBLIC = "MelveVo.Plugin.Misc.Passkeys.Public.";
    /// <summary>
    /// Prefix for admin strings, which start with "Admin.". For example, ADMIN + "List.Title" gives
    /// "Admin.MelveVo.Plugin.Misc.Passkeys.List.Title"; the trailing dot is again part of every
    /// key.
    /// </summary>
    private const string ADMIN = "Admin.MelveVo.Plugin.Misc.Passkeys.";

    /// <summary>
    /// Gets the resource names with their English texts
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        ["MelveVo.Plugin.Misc.Passkeys"] = "Passkeys",
        ["MelveVo.Plugin.Misc.Passkeys.Admin.Passkeys.Menu.PasskeysCredentialList"] = "Passkeys list",
        ["MelveVo.Plugin.Misc.Passkeys.Admin.Passkeys.Menu.PasskeysConfiguration"] = "Configuration",
        ["MelveVo.Plugin.Misc.Passkeys.Licence.Message"] = "The Passkeys plugin has no valid licence (status: {0}). Enter the serial number on the plugin's configuration page, or ask for a trial extension there.",
        ["Config.Saved.OK"] = "The settings have been saved.",
        [PUBLIC + "SignIn"] = "Sign in with a passkey",
        [PUBLIC + "SignIn.Failed"] = "Signing in with a passkey failed.",
        [PUBLIC + "NotSupported"] = "This browser does not support passkeys.",
        [PUBLIC + "Passkeys"] = "Passkeys",
        [PUBLIC + "Passkeys.None"] = "You have no passkeys yet.",
        [PUBLIC + "Passkeys.CreatedOn"] = "Created on",
        [PUBLIC + "Passkeys.Remove"] = "Remove",
        [PUBLIC + "Passkeys.Add"] = "Add a passkey",
        [PUBLIC + "Passkeys.Add.Failed"] = "The passkey could not be added.",
        [PUBLIC + "Solicitation.Close"] = "Not now",
        [ADMIN + "Customer.Fields.Store"] = "Store",
        [ADMIN + "Customer.Fields.CustomerEmail"] = "Customer e-mail",
        [ADMIN + "Customer.Fields.CustomerFullName"] = "Customer name",
        [ADMIN + "Customer.Fields.CreatedOn"] = "Created on",
        [ADMIN + "Customer.List.SearchStartDate"] = "Created from",
        [ADMIN + "Customer.List.SearchEndDate"] = "Created to",
        [ADMIN + "Customer.List.SearchStore"] = "Store",
        [ADMIN + "Customer.Block.Title"] = "Passkeys",
        [ADMIN + "List.Title"] = "Passkeys",
        [ADMIN + "List.Search"] = "Search",
        [ADMIN + "List.Delete"] = "Delete",
        [ADMIN + "List.NoData"] = "No passkeys",
        [ADMIN + "Configure.Title"] = "Passkeys configuration",
        [ADMIN + "Configure.Save"] = "Save",
        [ADMIN + "Configure.OverrideForStore"] = "Override for store",
        [ADMIN + "Configure.DownloadLog"] = "Download the debug log",
        [ADMIN + "Configure.ClearLog"] = "Clear the debug log",
        [ADMIN + "Configure.ExtendTrial"] = "Ask for a trial extension",
        [ADMIN + "Settings.Enabled"] = "Enabled",
        [ADMIN + "Settings.EnablePopUpPageMessage"] = "Show the message as a pop-up",
        [ADMIN + "Settings.SolicitationMessagePopUp"] = "Solicitation message",
        [ADMIN + "Settings.StoreUrl"] = "Store URL",
        [ADMIN + "Settings.SerialNumber"] = "Serial number",
        [ADMIN + "Settings.showDebugInfo"] = "Write the debug log",
        [ADMIN + "Settings.LicenseStatus"] = "Licence status",
        [ADMIN + "Settings.TrialPeriodEnd"] = "Trial ends"
    };

    #endregion

    #region Methods

    /// <summary>
    /// Adds the plugin's locale resources
    /// </summary>
    public static async Task InstallAsync()
    {
        // The service is resolved through EngineContext at call time because a static class gets
        // no constructor injection. All entries go over in a single call rather than one call per
        // key.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Adds the resources that are missing and updates the changed ones
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Update relies on the add-or-update call, so it can run again over keys that already
        // exist. Only keys present in Resources are touched.
        await InstallAsync();
    }

    /// <summary>
    /// Removes the plugin's locale resources
    /// </summary>
    /// <param name="pluginSystemName">System name of the plugin whose resources are removed</param>
    public static async Task UnInstallAsync(string pluginSystemName)
    {
        // The keys to delete come from Resources.Keys of a new dictionary, so removal covers
        // exactly the keys InstallAsync adds, including the ones written out without a prefix.
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }

    #endregion
}
