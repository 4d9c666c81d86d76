/*
 * Declares building a customer's passkeys model for a given customer and store.
 */
using MelveVo.Plugin.Misc.Passkeys.Models;

namespace MelveVo.Plugin.Misc.Passkeys.Factories
{
    public interface ICustomerPasskeysModelFactory
    {
        Task<CustomerPasskeysModel> PrepareCustomerPasskeysModelAsync(int customerId, int storeId);
    }
}
