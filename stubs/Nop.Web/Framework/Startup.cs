// Stand-in for nopCommerce: the host's start (services, plug-in loading as the real host does, pipeline, routes).
using System.Reflection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Data;
using Nop.Data.Installation;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Themes;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Factories;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.DependencyInjection
{
	public class PluginAssemblyPart(Assembly assembly) : AssemblyPart(assembly), ICompilationReferencesProvider
	{
		IEnumerable<string> ICompilationReferencesProvider.GetReferencePaths() => [Assembly.Location];
	}

	public static class NopStartupExtensions
	{
		private static List<INopStartup> _startups;
		private static List<Assembly> _assemblies;

		private static IEnumerable<Type> Find<T>() => PluginManager.FindTypes(typeof(T), _assemblies);

		public static void ConfigureNopServices(this WebApplicationBuilder builder)
		{
			var root = builder.Environment.ContentRootPath;
			var cs = DataSettingsManager.GetConnectionString(builder.Configuration, root);
			PluginManager.LoadPlugins(root, cs);
			_assemblies = [typeof(NopStartupExtensions).Assembly, .. PluginManager.Descriptors.Select(d => d.ReferencedAssembly)];
			NameCompatibilityManager.Initialize(Find<INameCompatibility>());
			AutoMapperConfiguration.Init(Find<BaseMapperProfile>());

			var s = builder.Services;
			s.AddHttpContextAccessor();
			s.AddSingleton(new MigrationManager(cs));
			s.AddScoped(_ => new NopDataConnection(cs));
			s.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
			s.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
			s.AddSingleton<INopFileProvider, NopFileProvider>();
			s.AddSingleton<IThemeContext, ThemeContext>();
			s.AddScoped<IEventPublisher, EventPublisher>();
			s.AddScoped<ISettingService, SettingService>();
			s.AddScoped<ILanguageService, LanguageService>();
			s.AddScoped<ILocalizationService, LocalizationService>();
			s.AddScoped<IWorkContext, WebWorkContext>();
			s.AddScoped<IStoreContext, WebStoreContext>();
			s.AddScoped<IWebHelper, WebHelper>();
			s.AddScoped<IStoreService, StoreService>();
			s.AddScoped<ICustomerService, CustomerService>();
			s.AddScoped<ICustomerRegistrationService, CustomerRegistrationService>();
			s.AddScoped<IPermissionService, PermissionService>();
			s.AddScoped<IDateTimeHelper, DateTimeHelper>();
			s.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
			s.AddScoped<INotificationService, NotificationService>();
			s.AddScoped<PluginService>();
			s.AddScoped<WidgetPluginManager>();
			s.AddScoped<IBaseAdminModelFactory, BaseAdminModelFactory>();
			s.AddScoped<ICustomerModelFactory, CustomerModelFactory>();

			foreach (var t in Find<ISettings>())
				s.AddScoped(t, sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync(t, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
			foreach (var t in Find<object>())
				foreach (var i in t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
					s.AddScoped(i, t);

			var mvc = s.AddControllersWithViews().AddRazorRuntimeCompilation();
			foreach (var d in PluginManager.Descriptors)
				mvc.ConfigureApplicationPartManager(m => m.ApplicationParts.Add(new PluginAssemblyPart(d.ReferencedAssembly)));
			s.AddSession(o => o.Cookie.IsEssential = true);
			s.AddAntiforgery(o => o.HeaderName = "RequestVerificationToken");
			s.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => { o.LoginPath = "/login"; o.LogoutPath = "/logout"; });

			// Finds startups only in this assembly and the plugin assemblies. nopCommerce's type
			// finder scans all matching assemblies loaded in the app domain.
			_startups = Find<INopStartup>().Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(x => x.Order).ToList();
			foreach (var startup in _startups)
				startup.ConfigureServices(s, builder.Configuration);
		}

		public static async Task ConfigureNopPipelineAsync(this WebApplication app)
		{
			EngineContext.Current.ServiceProvider = app.Services;
			await EngineContext.Current.RunInScopeAsync(async sp =>
			{
				await InstallationService.InstallAsync(sp);
				foreach (var t in Find<IPermissionConfigManager>())
					await sp.GetRequiredService<IPermissionService>().InstallPermissionsAsync((IPermissionConfigManager)Activator.CreateInstance(t));
			});
			await EngineContext.Current.RunInScopeAsync(async sp =>
			{
				var plugins = sp.GetRequiredService<PluginService>();
				if (PluginManager.FirstStart)
					foreach (var d in PluginManager.Descriptors)
						await plugins.InstallPluginAsync(d);
				PluginManager.SaveInstalled();
				await plugins.UpdatePluginsAsync();
			});

			// Shows the developer exception page in every environment. nopCommerce shows it only
			// in development or when full error stacks are turned on in its settings.
			app.UseDeveloperExceptionPage();
			app.UseSession();
			app.UseRouting();
			app.UseAuthentication();
			app.UseAuthorization();
			app.Use(async (ctx, next) => { await ctx.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync(); await next(); });
			foreach (var startup in _startups)
				startup.Configure(app);

			foreach (var rp in Find<IRouteProvider>().Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(r => r.Priority))
				rp.RegisterRoutes(app);
			app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
			app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
		}
	}
}
