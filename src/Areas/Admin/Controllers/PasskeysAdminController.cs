/*
 * Serves the admin pages for stored passkey credentials: the list page, its JSON list data,
 * deletion of single records and a list for a tab strip. Every action requires the customer
 * create/edit/delete permission. The GET List action builds a search model through the model
 * factory. It then shows any message returned by _testData as an error notification before
 * rendering the view. The POST List and tab-strip actions both hand their search model to the same
 * factory method and return its result as JSON. Debug logging goes through the logger only when
 * the settings flag captured at construction is on.
 */
#region Using Statements 

using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Misc.Passkeys.Factories.Areas.Admin.Models;
using Nop.Services.Messages;
using MelveVo.Plugin.Misc.Passkeys.Services;
using Nop.Services.Localization;
using Nop.Services.Security;
using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Mvc;
using MelveVo.Plugin.Misc.Passkeys.Logger;

#endregion

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Controllers;

public class PasskeysAdminController : BaseAdminController
{
    #region - Ctor - 
    private readonly IPasskeysCredentialAdminModelFactory _passkeysCredentialAdminModelFactory;
    private readonly IPasskeysCredentialService _passkeysCredentialService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly PasskeysSettings _passkeysSettings;
    private readonly TestDataPlugin _testData;
    /// <summary>
    /// Read once from PasskeysSettings in the constructor, so later changes to the setting do not
    /// affect an already constructed controller.
    /// </summary>
    private bool _showDebugInfo;
    private readonly ZENDATRALogger _logger;

    public PasskeysAdminController(IPasskeysCredentialAdminModelFactory passkeysCredentialAdminModelFactory,
        IPasskeysCredentialService passkeysCredentialService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        PasskeysSettings passkeysSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _passkeysCredentialAdminModelFactory = passkeysCredentialAdminModelFactory;
        _passkeysCredentialService = passkeysCredentialService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _passkeysSettings = passkeysSettings;
        _testData = testDataPlugin;
        _showDebugInfo = _passkeysSettings.showDebugInfo;
        _logger = zendatraLogger;
    }

    #endregion

    /// <summary>
    /// Returns without touching the logger when debug info is off, so callers can log
    /// unconditionally.
    /// </summary>
    private async Task MsgAsync(string message)
    {
        if (!_showDebugInfo)
        {
            return;
        }

        await _logger.LogMessageAsync(message);
    }

    private void DisplayErrorMessage(string message, bool button = true)
    {
        _notificationService.ErrorNotification(message, button);
    }
    private void DisplaySuccessMessage(string message, bool button = true)
    {
        _notificationService.SuccessNotification(message, button);
    }

    #region - Actions - 

    /// <summary>
    /// Concatenates the view folder constant, the view name and the Razor extension. For example,
    /// "PasskeysCredentialList" becomes PASSKEYS_VIEW + "PasskeysCredentialList" + RAZOR_EXTENSION.
    /// </summary>
    private string GetViewPath(string viewName)
    {
        return Constants.PASSKEYS_VIEW + viewName + Constants.RAZOR_EXTENSION;
    }

    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> List()
    {
        // Starts from a new, empty search model, so the page opens with only what the factory
        // fills in.
        var model = await _passkeysCredentialAdminModelFactory.PreparePasskeysCredentialSearchModelAsync(new PasskeysCredentialSearchModel());

        // Runs after the model is prepared and before the view is returned, so a notification is
        // queued for the page being rendered.
        await DisplayLicenceMessageAsync();

        return View(GetViewPath("PasskeysCredentialList"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> List(PasskeysCredentialSearchModel searchModel)
    {
        // Returns the prepared list model as JSON instead of a view.
        var model = await _passkeysCredentialAdminModelFactory.PreparePasskeysCredentialListModelAsync(searchModel);

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Delete(int id)
    {
        // An id with no matching record is skipped and still yields an empty JSON result, so
        // repeating a delete does not fail.
        var deleteRecord = await _passkeysCredentialService.GetPasskeysCredentialRecordByIdAsync(id);
        if (deleteRecord is not null)
        {
            await _passkeysCredentialService.DeletePasskeysCredentialRecordAsync(deleteRecord);
        }
            
        return new NullJsonResult();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> AdminTabStripContentList(TabContentSearchModel searchModel)
    {
        // Uses the same factory method as the POST List action, so both return the same list model
        // shape.
        var model = await _passkeysCredentialAdminModelFactory.PreparePasskeysCredentialListModelAsync(searchModel);

        return Json(model);
    }

    private async Task DisplayLicenceMessageAsync()
    {
        var message = await _testData.GetMessageAboutLicenceAsync();
        // A null or empty message adds no notification.
        if (!string.IsNullOrEmpty(message)) { DisplayErrorMessage(message); }
    }

    #endregion
}
