using MelveVo.Plugin.Misc.Passkeys.Domain;
using MelveVo.Plugin.Misc.Passkeys.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace MelveVo.Plugin.Misc.Passkeys.Services;

/// <summary>
/// Passkeys credential service
/// </summary>
public class PasskeysCredentialService : IPasskeysCredentialService
{
    #region Fields

    private readonly IRepository<PasskeysCredentialRecord> _passkeysCredentialRecordRepository;
    private readonly IStaticCacheManager _staticCacheManager;

    #endregion

    #region Ctor

    public PasskeysCredentialService(IRepository<PasskeysCredentialRecord> passkeysCredentialRecordRepository,
        IStaticCacheManager staticCacheManager)
    {
        _passkeysCredentialRecordRepository = passkeysCredentialRecordRepository;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Searches passkeys credential records
    /// </summary>
    /// <param name="storeId">The store identifier; pass 0 to search in all stores</param>
    /// <param name="customerId">A customers identifier. 0 to load record of all consumers</param>
    /// <param name="createdFromUtc">Create date from (UTC); null to load all records</param>
    /// <param name="createdToUtc">Create date to (UTC); null to load all records</param>
    /// <param name="pageIndex">Page index</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>PasskeysCredentialRecord</returns>
    public virtual async Task<IPagedList<PasskeysCredentialRecord>> SearchPasskeysCredentialRecordsAsync(
        int storeId = 0,
        int customerId = 0, DateTime? createdFromUtc = null,
        DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _passkeysCredentialRecordRepository.Table;

        if (storeId > 0)
            query = query.Where(i => i.StoreId == storeId);

        if (customerId > 0)
            query = query.Where(i => i.CustomerId == customerId);

        if (createdFromUtc.HasValue)
            query = query.Where(i => createdFromUtc.Value <= i.CreatedOnUtc);

        if (createdToUtc.HasValue)
            query = query.Where(i => createdToUtc.Value >= i.CreatedOnUtc);

        return await query
            .OrderByDescending(i => i.CreatedOnUtc)
            .ThenBy(i => i.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets a value indicating whether passkeys exists for customer
    /// </summary>
    /// <param name="storeId">The store identifier; pass 0 to search in all stores</param>
    /// <param name="customerId">A customers identifier. 0 to load record of all consumers</param>
    /// <returns>Value indicating whether a passkey exists</returns>
    public virtual async Task<bool> HasPasskeyAsync(int storeId, int customerId)
    {
        if (customerId == 0)
            return false;

        var key = _staticCacheManager
            .PrepareKeyForDefaultCache(ModelCacheEventConsumer.Passkeys_Exists_CacheKey, storeId, customerId);

        return await _staticCacheManager.GetAsync(key, () => _passkeysCredentialRecordRepository.Table.AnyAsync(i => i.StoreId == storeId && i.CustomerId == customerId));
    }

    /// <summary>
    /// Gets a passkeys credential record
    /// </summary>
    /// <param name="passkeysCredentialRecordId">Passkeys credential record identifier</param>
    /// <returns>Passkeys credential record</returns>
    public virtual async Task<PasskeysCredentialRecord> GetPasskeysCredentialRecordByIdAsync(
        int passkeysCredentialRecordId)
    {
        if (passkeysCredentialRecordId == 0)
            return null;

        return await _passkeysCredentialRecordRepository.GetByIdAsync(passkeysCredentialRecordId);
    }

    /// <summary>
    /// Deletes a passkeys credential record
    /// </summary>
    /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
    public virtual async Task DeletePasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord)
    {
        if (passkeysCredentialRecord == null)
            throw new ArgumentNullException(nameof(passkeysCredentialRecord));

        await _passkeysCredentialRecordRepository.DeleteAsync(passkeysCredentialRecord);
    }

    /// <summary>
    /// Inserts a passkeys credential record
    /// </summary>
    /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
    public virtual async Task InsertPasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord)
    {
        if (passkeysCredentialRecord == null)
            throw new ArgumentNullException(nameof(passkeysCredentialRecord));

        await _passkeysCredentialRecordRepository.InsertAsync(passkeysCredentialRecord);
    }

    /// <summary>
    /// Updates the passkeys credential record
    /// </summary>
    /// <param name="passkeysCredentialRecord">Passkeys credential record</param>
    public virtual async Task UpdatePasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord)
    {
        if (passkeysCredentialRecord == null)
            throw new ArgumentNullException(nameof(passkeysCredentialRecord));

        await _passkeysCredentialRecordRepository.UpdateAsync(passkeysCredentialRecord);
    }


    #endregion
}
