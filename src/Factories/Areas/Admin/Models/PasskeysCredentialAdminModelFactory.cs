using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;
using MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Passkeys.Domain;
using MelveVo.Plugin.Misc.Passkeys.Logger;
using MelveVo.Plugin.Misc.Passkeys.Services;

namespace MelveVo.Plugin.Misc.Passkeys.Factories.Areas.Admin.Models
{
    /// <summary>
    /// Represents the models factory implementation
    /// </summary>
    public class PasskeysCredentialAdminModelFactory : IPasskeysCredentialAdminModelFactory
    {
        #region Fields

        private readonly IBaseAdminModelFactory _baseAdminModelFactory;
        private readonly IPasskeysCredentialService _passkeysCredentialService;
        private readonly IStoreService _storeService;
        private readonly ICustomerService _customerService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly PasskeysSettings _passkeysSettings;
        private readonly ZENDATRALogger _logger;
        private bool showDebugInfo = false;

        #endregion

        #region Ctor

        public PasskeysCredentialAdminModelFactory(IBaseAdminModelFactory baseAdminModelFactory, 
            IPasskeysCredentialService passkeysCredentialService, 
            IStoreService storeService, 
            ICustomerService customerService, 
            IDateTimeHelper dateTimeHelper, 
            PasskeysSettings passkeysSettings,
            ZENDATRALogger zendatraLogger)
        {
            _baseAdminModelFactory = baseAdminModelFactory;
            _passkeysCredentialService = passkeysCredentialService;
            _storeService = storeService;
            _customerService = customerService;
            _dateTimeHelper = dateTimeHelper;
            _passkeysSettings = passkeysSettings;
            showDebugInfo = _passkeysSettings.showDebugInfo;
            _logger = zendatraLogger;
        }

        #endregion

        #region Methods

        // Debug stuff
        private async Task DebugMsgAsync(string message)
        {
            if (!showDebugInfo) return;

            await _logger.LogMessageAsync(message);
        }

        /// <summary>
        /// Prepare passkeys credential search model
        /// </summary>
        /// <param name="searchModel">Passkeys credential search model</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the passkeys credential search model
        /// </returns>
        public virtual async Task<PasskeysCredentialSearchModel> PreparePasskeysCredentialSearchModelAsync(PasskeysCredentialSearchModel searchModel)
        {
            ArgumentNullException.ThrowIfNull(searchModel);

            //prepare page parameters
            searchModel.SetGridPageSize();

            await _baseAdminModelFactory.PrepareStoresAsync(searchModel.AvailableStores, true);

            searchModel.HideStoresList = searchModel.AvailableStores.SelectionIsNotPossible();

            return searchModel;
        }

        /// <summary>
        /// Prepare paged passkeys credential list model
        /// </summary>
        /// <param name="searchModel">Passkeys credential search model</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the passkeys credential list model
        /// </returns>
        public virtual async Task<PasskeysCredentialListModel> PreparePasskeysCredentialListModelAsync(PasskeysCredentialSearchModel searchModel)
        {
            ArgumentNullException.ThrowIfNull(searchModel);

            var createdOnFromValue = searchModel.SearchStartDate == null ? null
                : (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.SearchStartDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync());

            var createdOnToValue = searchModel.SearchEndDate == null ? null
                : (DateTime?)_dateTimeHelper.ConvertToUtcTime(searchModel.SearchEndDate.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync()).AddDays(1);

            //get passkeys credential records
            var passkeysCredentialRecords = await _passkeysCredentialService.SearchPasskeysCredentialRecordsAsync(createdFromUtc: createdOnFromValue,
                createdToUtc: createdOnToValue,
                storeId: searchModel.SearchStoreId,
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize);

            //prepare grid model
            var (stores, customers, userTimeZone) = await PrepareModelStoreCustomerTimeZoneAsync(passkeysCredentialRecords);

            return await new PasskeysCredentialListModel().PrepareToGridAsync(searchModel, passkeysCredentialRecords, () =>
            {
                return passkeysCredentialRecords.SelectAwait(async passkeysCredentialRecord => await PreparePasskeysCredentialModelAsync(passkeysCredentialRecord, stores, customers, userTimeZone));
            });
        }

        /// <summary>
        /// Prepare passkeys credential model
        /// </summary>
        /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the passkeys credential model
        /// </returns>
        public virtual async Task<PasskeysCredentialModel> PreparePasskeysCredentialModelAsync(PasskeysCredentialRecord passkeysCredentialRecord)
        {
            ArgumentNullException.ThrowIfNull(passkeysCredentialRecord);

            var (stores, customers, userTimeZone) = await PrepareModelStoreCustomerTimeZoneAsync([passkeysCredentialRecord]);

            return await PreparePasskeysCredentialModelAsync(passkeysCredentialRecord, stores, customers, userTimeZone);
        }

        /// <summary>
        /// Prepare passkeys tab content search model
        /// </summary>
        /// <param name="customerId">The customer id</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the tab content search model
        /// </returns>
        public virtual async Task<TabContentSearchModel> PrepareTabContentSearchModelAsync(int customerId)
        {
            var searchModel = new TabContentSearchModel()
            {
                EntityId = customerId,
                FormId = "passkeys-customer-panel",
                HideStoresList = (await _storeService.GetAllStoresAsync()).Count == 1
            };

            //prepare page parameters
            searchModel.SetGridPageSize();

            return searchModel;
        }

        /// <summary>
        /// Prepare paged passkeys credential list model
        /// </summary>
        /// <param name="searchModel">Passkeys tab search model</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the passkeys credential list model
        /// </returns>
        public virtual async Task<PasskeysCredentialListModel> PreparePasskeysCredentialListModelAsync(TabContentSearchModel searchModel)
        {
            ArgumentNullException.ThrowIfNull(searchModel);

            var passkeysCredentialRecords = await _passkeysCredentialService.SearchPasskeysCredentialRecordsAsync(customerId: searchModel.EntityId,
                pageIndex: searchModel.Page - 1,
                pageSize: searchModel.PageSize);

            var (stores, customers, userTimeZone) = await PrepareModelStoreCustomerTimeZoneAsync(passkeysCredentialRecords);

            return await new PasskeysCredentialListModel().PrepareToGridAsync(searchModel, passkeysCredentialRecords, () =>
            {
                return passkeysCredentialRecords.SelectAwait(async passkeysCredentialRecord => await PreparePasskeysCredentialModelAsync(passkeysCredentialRecord, stores, customers, userTimeZone));
            });
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Prepare stores, customers and user time zone for passkeys credential models
        /// </summary>
        /// <param name="passkeysCredentialRecords">Passkeys credential records</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the stores, the customers and the user time zone
        /// </returns>
        private async Task<(IDictionary<int, Store> stores, IDictionary<int, Customer> customers, TimeZoneInfo userTimeZone)> PrepareModelStoreCustomerTimeZoneAsync(IEnumerable<PasskeysCredentialRecord> passkeysCredentialRecords)
        {
            var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(s => s.Id);
            var customers = (await _customerService.GetCustomersByIdsAsync(passkeysCredentialRecords.Select(r => r.CustomerId).Distinct().ToArray())).ToDictionary(c => c.Id);
            var userTimeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();

            return (stores, customers, userTimeZone);
        }

        /// <summary>
        /// Prepare passkeys credential model
        /// </summary>
        /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
        /// <param name="stores">Stores</param>
        /// <param name="customers">Customers</param>
        /// <param name="userTimeZone">User time zone</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the passkeys credential model
        /// </returns>
        private async Task<PasskeysCredentialModel> PreparePasskeysCredentialModelAsync(PasskeysCredentialRecord passkeysCredentialRecord, IDictionary<int, Store> stores, IDictionary<int, Customer> customers, TimeZoneInfo userTimeZone)
        {
            stores.TryGetValue(passkeysCredentialRecord.StoreId, out Store store);
            customers.TryGetValue(passkeysCredentialRecord.CustomerId, out Customer customer);

            return new PasskeysCredentialModel
            {
                Id = passkeysCredentialRecord.Id,
                Store = store?.Name,
                CustomerId = passkeysCredentialRecord.CustomerId,
                CustomerEmail = customer?.Email,
                CustomerFullName = customer is not null ? await _customerService.GetCustomerFullNameAsync(customer) : string.Empty,
                CreatedOn = _dateTimeHelper.ConvertToUserTime(passkeysCredentialRecord.CreatedOnUtc, TimeZoneInfo.Utc, userTimeZone)
            };
        }

        #endregion
    }
}
