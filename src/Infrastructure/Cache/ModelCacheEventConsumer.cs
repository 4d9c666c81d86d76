using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.Passkeys.Infrastructure.Cache
{
    /// <summary>
    /// Represents the plugin cache keys
    /// </summary>
    public class ModelCacheEventConsumer
    {
        /// <summary>
        /// Gets the passkeys cache keys pattern
        /// </summary>
        public const string Passkeys_Pattern_PrefixCacheKey = "MelveVo.Passkeys.";

        #region Themes

        public static CacheKey THEMES_PATH_CacheKey => new("THEMES_PATH.{0}-{1}");
        #endregion

        #region Passkeys

        public static CacheKey Passkeys_Exists_CacheKey => new(Passkeys_Pattern_PrefixCacheKey + "PASSKEYS_EXISTS.{0}-{1}", Passkeys_Pattern_PrefixCacheKey);

        #endregion
    }
}
