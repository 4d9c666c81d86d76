using MelveVo.Plugin.Misc.Passkeys.Domain;
using MelveVo.Plugin.Misc.Passkeys.Infrastructure.Cache;
using Nop.Services.Caching;

namespace MelveVo.Plugin.Misc.Passkeys.Services.Caching;

/// <summary>
/// Represents the Nop event consumer for the Passkeys Credential Record
/// </summary>
public class PasskeysCredentialRecordEventConsumer : CacheEventConsumer<PasskeysCredentialRecord>
{
    /// <summary>
    /// Clear cache data
    /// </summary>
    /// <param name="entity">Entity</param>
    protected override async Task ClearCacheAsync(PasskeysCredentialRecord entity)
    {
        await RemoveByPrefixAsync(ModelCacheEventConsumer.Passkeys_Pattern_PrefixCacheKey);
    }
}
