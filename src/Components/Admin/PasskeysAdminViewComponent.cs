/*
 * Renders a customer's passkey credential content as an admin view component. InvokeAsync returns
 * empty content unless three checks pass, in this order: the current user holds the passkeys
 * manage-blocked-users permission, additionalData is a CustomerModel, and that customer's Id is
 * non-zero. When they pass, the factory builds a search model from the customer Id. That model is
 * then rendered with the CustomerDetailsContent Razor view.
 */
using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Passkeys.Factories.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Framework.Components;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.Passkeys.Components.Admin;

[ViewComponent(Name = "PasskeysAdmin")]
public class PasskeysAdminViewComponent : NopViewComponent
{
    #region Fields

    private readonly IPermissionService _permissionService;
    private readonly IPasskeysCredentialAdminModelFactory _passkeysCredentialAdminModelFactory;

    #endregion

    #region Ctor

    public PasskeysAdminViewComponent(IPasskeysCredentialAdminModelFactory passkeysCredentialAdminModelFactory, 
        IPermissionService permissionService)
    {
        _passkeysCredentialAdminModelFactory = passkeysCredentialAdminModelFactory;
        _permissionService = permissionService;
    }

    #endregion

    #region Utilities

    private string GetViewComponentPath(string viewName)
    {
        // The path is the passkeys view prefix, then the view name, then the Razor extension.
        return Constants.PASSKEYS_VIEW + viewName + Constants.RAZOR_EXTENSION;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        // The permission is checked before additionalData is examined.
        if (!await _permissionService.AuthorizeAsync(MelveVo.CMS.Passkeys.StandardPermission.Customer.MANAGE_BLOCKED_USERS))
        {
            return Content("");
        }

        // Any other type, including null, renders nothing.
        if (!(additionalData is CustomerModel customerModel))
        {
            return Content("");
        }

        var customerId = customerModel.Id;
        // An Id of 0 gives no customer to search for.
        if(customerId == 0)
        {
            return Content("");
        }

        var model = await _passkeysCredentialAdminModelFactory.PrepareTabContentSearchModelAsync(customerId);
           
        return await base.ViewAsync(GetViewComponentPath("CustomerDetailsContent"), model);
    }

    #endregion
}
