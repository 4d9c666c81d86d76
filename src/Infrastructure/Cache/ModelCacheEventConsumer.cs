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
        public const string Passkeys_Pattern_PrefixCacheKey = $"MelveVo.Passkeys.";

        #region Themes

        public static CacheKey THEMES_PATH_CacheKey => new("THEMES_PATH");
        #endregion

        #region Passkeys

        public static CacheKey Passkeys_Exists_CacheKey => new("PASSKEYS_EXISTS");

        #endregion
    }
}
