using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.Passkeys.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Misc.Passkeys.Helpers
{
    /// <summary>
    /// Resolve the path to the location of the view
    /// </summary>
    public class ResolveViewPathHelper
    {
        /// <summary>
        /// Get the path to the view to display in the theme.
        ///     The view is looked up in the current theme, then in the "RZ" theme,
        ///     then in the plugin folder for the current theme, and finally in the
        ///     plugin folder for the "Default" theme.
        /// </summary>
        /// <param name="viewname">View name</param>
        /// <returns></returns>
        public static async Task<string> GetViewPathAsync(string viewname)
        {
            if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
                viewname += ".cshtml";

            return await GetThemesPathAsync(viewname);
        }

        /// <summary>
        /// Get the path to the file to display in the theme.
        ///     The file is looked up in the current theme, then in the "RZ" theme,
        ///     then in the plugin folder for the current theme, and finally in the
        ///     plugin folder for the "Default" theme.
        /// </summary>
        /// <param name="file">File path</param>
        /// <returns></returns>
        public static async Task<string> GetThemesPathAsync(string file)
        {
            var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
            var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

            var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(
                ModelCacheEventConsumer.THEMES_PATH_CacheKey,
                currentThemeName,
                file);

            return await staticCacheManager.GetAsync(cacheKey, () =>
            {

                var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

                var viewPath = $@"Themes/{currentThemeName}/Views/{file}";

                if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                {
                    viewPath = $@"Themes/RZ/Views/{file}";

                    if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                    {
                        viewPath = PluginLog.Folder + $"\\{PluginLog.SubFolders.Themes}\\{currentThemeName}\\{file}";

                        if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                            viewPath = PluginLog.Folder + $"\\{PluginLog.SubFolders.Themes}\\Default\\{file}";
                    }
                }

                return viewPath;
            });
        }
    }
}
