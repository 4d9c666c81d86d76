/*
 * Builds the view model for a customer's passkeys account page. It takes the navigation model from
 * the core customer model factory and looks up the customer to fill in the email. It then turns
 * each credential record the search returns for the given store and customer into an entry holding
 * its id and its creation time in the user's time zone.
 */
using MelveVo.Plugin.Misc.Passkeys.Logger;
using MelveVo.Plugin.Misc.Passkeys.Models;
using MelveVo.Plugin.Misc.Passkeys.Services;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Models.Customer;

namespace MelveVo.Plugin.Misc.Passkeys.Factories;

public class CustomerPasskeysModelFactory : ICustomerPasskeysModelFactory
{
    #region Fields

    private readonly Nop.Web.Factories.ICustomerModelFactory _customerModelFactory;
    private readonly IPasskeysCredentialService _passkeysCredentialService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly PasskeysSettings _passkeysSettings;
    private readonly ZENDATRALogger _zendatraLogger;
    private bool _debugInfoActive;

    #endregion Fields

    #region Ctor

    public CustomerPasskeysModelFactory(
        Nop.Web.Factories.ICustomerModelFactory customerModelFactory,
        IPasskeysCredentialService passkeysCredentialService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        PasskeysSettings passkeysSettings,
        ZENDATRALogger zendatraLogger)
    {
        _customerModelFactory = customerModelFactory;
        _passkeysCredentialService = passkeysCredentialService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _passkeysSettings = passkeysSettings;
        // The debug flag is copied once when the factory is built, so later settings changes are
        // not seen by this instance.
        _debugInfoActive = _passkeysSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Public methods

    public virtual async Task<CustomerPasskeysModel> PrepareCustomerPasskeysModelAsync(int customerId, int storeId)
    {
        var model = new CustomerPasskeysModel
        {
            NavigationModel = await _customerModelFactory.PrepareCustomerNavigationModelAsync(20)
        };

        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        // A missing customer gives an empty email rather than null.
        model.CustomerEmail = customer?.Email ?? string.Empty;

        // Page index 0 with size int.MaxValue requests the whole result set as a single page.
        var records = await _passkeysCredentialService.SearchPasskeysCredentialRecordsAsync(storeId, customerId, null, null, 0, int.MaxValue);
        foreach (var record in records)
            model.RegistrationInfoList.Add(new CustomerPasskeysModel.RegistrationInfoModel()
            { Id = record.Id, CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.CreatedOnUtc, DateTimeKind.Utc)});

        return model;
    }
    #endregion
}
