/*
 * Adds an entity id, form id and store-list visibility flag to base search paging.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
public record TabContentSearchModel : BaseSearchModel
{
    public int EntityId { get; set; }

    public string FormId { get; set; }

    public bool HideStoresList { get; set; }
}
