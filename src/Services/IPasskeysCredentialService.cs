using MelveVo.Plugin.Misc.Passkeys.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.Passkeys.Services;

/// <summary>
/// Passkeys credential service interface
/// </summary>
public interface IPasskeysCredentialService
{
    /// <summary>
    /// Gets a paged list of passkeys credentials
    /// </summary>
    /// <param name="pageIndex">Page to load</param>
    /// <param name="pageSize">Page size</param>
    /// <returns>Returns a paged list</returns>
    Task<IPagedList<PasskeysCredentialRecord>> SearchPasskeysCredentialRecordsAsync(
        int storeId = 0,
        int customerId = 0,
        DateTime? createdFromUtc = null,
        DateTime? createdToUtc = null,
        int pageIndex = 0,
        int pageSize = int.MaxValue);
    Task<bool> HasPasskeyAsync(int storeId, int customerId);
        /// <summary>
        /// Gets a passkeys by identifier
        /// </summary>
        /// <param name="passkeysCredentialRecordId">Passkeys identifier</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        /// <returns>The task result contains the passkeys</returns>
        Task<PasskeysCredentialRecord> GetPasskeysCredentialRecordByIdAsync(int passkeysCredentialRecordId);

    /// <summary>
    /// Delete passkeys
    /// </summary>
    /// <param name="passkeysCredentialRecord">Passkeys</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    Task DeletePasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord);

    /// <summary>
    /// Inserts a record
    /// </summary>
    /// <param name="passkeysCredentialRecord">Record</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    Task InsertPasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord);

        /// <summary>
        /// Updates the Passkeys
        /// </summary>
        /// <param name="passkeysCredentialRecord">Passkeys</param>
        /// <returns>A task that represents the asynchronous operation</returns>
    Task UpdatePasskeysCredentialRecordAsync(PasskeysCredentialRecord passkeysCredentialRecord);
    }
