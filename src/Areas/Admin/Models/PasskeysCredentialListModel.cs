using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models
{
    /// <summary>
    /// Represents a customer credential list model
    /// </summary>
    public record PasskeysCredentialListModel : BasePagedListModel<PasskeysCredentialModel>
    {

    }
}
