/*
 * Defines AutoMapper maps in both directions between the credential record and its admin model,
 * and between the plugin settings and the settings model. The settings maps ignore the per-store
 * override flags, StoreUrl and LicenseStatus when mapping to the model. They ignore Version when
 * mapping back, so mapping leaves those members unset.
 */
using Nop.Core.Infrastructure.Mapper;
using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Passkeys.Domain;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Mapper;

public class AdminMapperConfiguration : BaseMapperProfile
{
    public AdminMapperConfiguration()
    {
        // Both credential maps rely on convention only, pairing properties with matching names.
        CreateMap<PasskeysCredentialRecord, PasskeysCredentialModel>();
        CreateMap<PasskeysCredentialModel, PasskeysCredentialRecord>();

        // Maps from PasskeysSettings -> PasskeysSettingsModel
        CreateMap<PasskeysSettings, PasskeysSettingsModel>()
            .ForMember(model => model.Enabled_OverrideForStore, mo => mo.Ignore())
            .ForMember(model => model.EnablePopUpPageMessage_OverrideForStore, mo => mo.Ignore())
            .ForMember(model => model.SolicitationMessagePopUp_OverrideForStore, mo => mo.Ignore())
            .ForMember(model => model.StoreUrl, mo => mo.Ignore())
            .ForMember(model => model.LicenseStatus, mo => mo.Ignore());

        // Reverse map: PasskeysSettingsModel -> PasskeysSettings
        CreateMap<PasskeysSettingsModel, PasskeysSettings>()
            .ForMember(entity => entity.Version, mo => mo.Ignore());
    }
}
