/*
 * Carries the passkeys plugin's admin settings between the configuration form and the settings
 * store. Store-scopable values each pair with an _OverrideForStore flag, read against
 * ActiveStoreScopeConfiguration, while Locales holds per-language copies of the pop-up
 * solicitation message.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;

/// <summary>
/// Represents a passkeys settings model
/// </summary>
public record PasskeysSettingsModel : BaseNopModel, ISettingsModel, ILocalizedModel<PasskeysSettingsModel.PasskeysSettingsLocalizedModel>
{
    #region Ctor

    public PasskeysSettingsModel()
    {
        // Starts empty so per-language entries can be added without a null check.
        Locales = new List<PasskeysSettingsLocalizedModel>();
    }

    #endregion

    #region Properties
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Marks whether Enabled is overridden for the store in ActiveStoreScopeConfiguration.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.EnablePopUpPageMessage")]
    public bool EnablePopUpPageMessage { get; set; }
    public bool EnablePopUpPageMessage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.SolicitationMessagePopUp")]
    public string SolicitationMessagePopUp { get; set; }
    public bool SolicitationMessagePopUp_OverrideForStore { get; set; }


    /// <summary>
    /// StoreUrl, SerialNumber and showDebugInfo have no override flag, so they carry no per-store
    /// override marker.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// LicenseStatus and TrialPeriodEnd carry no display resource key.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }

    public string TrialPeriodEnd { get; set; }

    public IList<PasskeysSettingsLocalizedModel> Locales { get; set; }

    #endregion

    #region Nested Classes

    /// <summary>
    /// One entry per LanguageId, reusing the parent's label key for its message.
    /// </summary>
    public record PasskeysSettingsLocalizedModel : ILocalizedLocaleModel
    {
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Settings.SolicitationMessagePopUp")]
        public string SolicitationMessagePopUp { get; set; }
    }

    #endregion
}
