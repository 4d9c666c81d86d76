using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Passkeys.Domain;

namespace MelveVo.Plugin.Misc.Passkeys.Factories.Areas.Admin.Models;

public interface IPasskeysCredentialAdminModelFactory
{
    #region Methods

    /// <summary>
    /// Prepare passkeys credential search model
    /// </summary>
    /// <param name="searchModel">Passkeys credential search model</param>
    /// <returns>Passkeys credential search model</returns>
    Task<PasskeysCredentialSearchModel> PreparePasskeysCredentialSearchModelAsync(PasskeysCredentialSearchModel searchModel);
    /// <summary>
    /// Prepare paged passkeys credential list model
    /// </summary>
    /// <param name="searchModel">Passkeys credential search model</param>
    /// <returns>Passkeys credential list model</returns>
    Task<PasskeysCredentialListModel> PreparePasskeysCredentialListModelAsync(PasskeysCredentialSearchModel searchModel);
    /// <summary>
    /// Prepare passkeys credential model
    /// </summary>
    /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
    /// <returns>Passkeys credential model</returns>
    Task<PasskeysCredentialModel> PreparePasskeysCredentialModelAsync(PasskeysCredentialRecord passkeysCredentialRecord);
    Task<TabContentSearchModel> PrepareTabContentSearchModelAsync(int customerId);
    Task<PasskeysCredentialListModel> PreparePasskeysCredentialListModelAsync(TabContentSearchModel searchModel);
    #endregion
}
