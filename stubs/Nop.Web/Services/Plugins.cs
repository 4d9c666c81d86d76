// Stand-in for nopCommerce: plug-in descriptors, loading from Plugins/, install/uninstall/update, widget and misc plug-ins.
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Cms;
using Nop.Data.Migrations;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
	public interface IPlugin
	{
		PluginDescriptor PluginDescriptor { get; set; }
		string GetConfigurationPageUrl();
		Task InstallAsync();
		Task UninstallAsync();
		Task UpdateAsync(string currentVersion, string targetVersion);
	}

	public abstract class BasePlugin : IPlugin
	{
		public virtual PluginDescriptor PluginDescriptor { get; set; }
		public virtual string GetConfigurationPageUrl() => null;
		public virtual Task InstallAsync() => Task.CompletedTask;
		public virtual Task UninstallAsync() => Task.CompletedTask;
		public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
	}

	public class PluginDescriptor
	{
		public string Group { get; set; }
		public string FriendlyName { get; set; }
		public string SystemName { get; set; }
		public string Version { get; set; }
		public IList<string> SupportedVersions { get; set; } = new List<string>();
		public string Author { get; set; }
		public int DisplayOrder { get; set; }
		public string FileName { get; set; }
		public string Description { get; set; }
		public bool Installed { get; set; }
		public string InstalledVersion { get; set; }
		public Assembly ReferencedAssembly { get; set; }
		public Type PluginType { get; set; }

		public T Instance<T>(IServiceProvider serviceProvider) where T : IPlugin
		{
			var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, PluginType);
			plugin.PluginDescriptor = this;
			return (T)plugin;
		}
	}

	public static class PluginManager
	{
		private static readonly List<string> _folders = new();
		public static List<PluginDescriptor> Descriptors { get; } = new();
		public static string InstalledFilePath { get; private set; }
		public static bool FirstStart { get; private set; }

		static PluginManager()
		{
			AssemblyLoadContext.Default.Resolving += (ctx, name) =>
			{
				var file = _folders.Select(f => Path.Combine(f, name.Name + ".dll")).FirstOrDefault(File.Exists);
				return file == null ? null : ctx.LoadFromAssemblyPath(file);
			};
		}

		public static void LoadPlugins(string contentRoot, string connectionString)
		{
			Descriptors.Clear();
			var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
			foreach (var json in Directory.Exists(Path.Combine(contentRoot, "Plugins")) ? Directory.GetFiles(Path.Combine(contentRoot, "Plugins"), "plugin.json", SearchOption.AllDirectories) : [])
			{
				var folder = Path.GetDirectoryName(json);
				var d = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(json), options);
				var file = Path.Combine(folder, d.FileName);
				if (!File.Exists(file)) continue;
				if (!_folders.Contains(folder)) _folders.Add(folder);
				var name = AssemblyName.GetAssemblyName(file).Name;
				d.ReferencedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
					?? AssemblyLoadContext.Default.LoadFromAssemblyPath(file);
				d.PluginType = FindTypes(typeof(IPlugin), [d.ReferencedAssembly]).First();
				Descriptors.Add(d);
			}
			Descriptors.Sort((a, b) => a.DisplayOrder.CompareTo(b.DisplayOrder));

			var db = new SqliteConnectionStringBuilder(connectionString).DataSource;
			InstalledFilePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(db)), "plugins.json");
			FirstStart = !File.Exists(InstalledFilePath);
			var installed = FirstStart ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(InstalledFilePath));
			foreach (var d in Descriptors)
			{
				d.Installed = installed.TryGetValue(d.SystemName, out var v);
				d.InstalledVersion = v;
			}
		}

		public static void SaveInstalled() => File.WriteAllText(InstalledFilePath,
			JsonSerializer.Serialize(Descriptors.Where(d => d.Installed).ToDictionary(d => d.SystemName, d => d.InstalledVersion)));

		public static bool IsAssemblyActive(Assembly assembly) => !Descriptors.Any(d => d.ReferencedAssembly == assembly && !d.Installed);

		public static IEnumerable<Type> FindTypes(Type baseType, IEnumerable<Assembly> assemblies) => assemblies.SelectMany(a => a.GetTypes())
			.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && baseType.IsAssignableFrom(t));
	}

	public class PluginService(IServiceProvider serviceProvider, MigrationManager migrationManager)
	{
		public IList<PluginDescriptor> GetPluginDescriptors() => PluginManager.Descriptors;

		/// <summary>
		/// The plug-in is installed at once: migrations run, the plug-in's InstallAsync runs and
		/// plugins.json is written. In nopCommerce, the admin install only marks the plug-in as
		/// pending, and the install takes effect after the application restarts.
		/// </summary>
		public async Task InstallPluginAsync(PluginDescriptor descriptor)
		{
			if (descriptor.Installed) return;
			migrationManager.ApplyUpMigrations(descriptor.ReferencedAssembly);
			descriptor.Installed = true;
			descriptor.InstalledVersion = descriptor.Version;
			await descriptor.Instance<IPlugin>(serviceProvider).InstallAsync();
			PluginManager.SaveInstalled();
		}

		public async Task UninstallPluginAsync(PluginDescriptor descriptor)
		{
			if (!descriptor.Installed) return;
			await descriptor.Instance<IPlugin>(serviceProvider).UninstallAsync();
			migrationManager.ApplyDownMigrations(descriptor.ReferencedAssembly);
			descriptor.Installed = false;
			descriptor.InstalledVersion = null;
			PluginManager.SaveInstalled();
		}

		private static bool IsNewer(string version, string installed) =>
			Version.TryParse(version, out var v) && Version.TryParse(installed, out var i) ? v > i : version != installed;

		public async Task UpdatePluginsAsync()
		{
			foreach (var d in PluginManager.Descriptors.Where(d => d.Installed && IsNewer(d.Version, d.InstalledVersion)))
			{
				migrationManager.ApplyUpMigrations(d.ReferencedAssembly, MigrationProcessType.Update);
				await d.Instance<IPlugin>(serviceProvider).UpdateAsync(d.InstalledVersion, d.Version);
				d.InstalledVersion = d.Version;
				PluginManager.SaveInstalled();
			}
		}
	}
}

namespace Nop.Services.Cms
{
	public interface IWidgetPlugin : IPlugin
	{
		Task<IList<string>> GetWidgetZonesAsync();
		Type GetWidgetViewComponent(string widgetZone);
		bool HideInWidgetList { get; }
	}

	public class WidgetPluginManager(IServiceProvider serviceProvider, WidgetSettings widgetSettings)
	{
		/// <summary>
		/// No customer-role or store limits are applied here. nopCommerce's widget manager filters
		/// the loaded plug-ins by the given customer and store before it matches the widget zone.
		/// </summary>
		public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(string widgetZone = "")
		{
			var result = new List<IWidgetPlugin>();
			foreach (var d in PluginManager.Descriptors.Where(d => d.Installed && typeof(IWidgetPlugin).IsAssignableFrom(d.PluginType)
				&& widgetSettings.ActiveWidgetSystemNames.Contains(d.SystemName, StringComparer.OrdinalIgnoreCase)))
			{
				var plugin = d.Instance<IWidgetPlugin>(serviceProvider);
				if (string.IsNullOrEmpty(widgetZone) || (await plugin.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.OrdinalIgnoreCase))
					result.Add(plugin);
			}
			return result;
		}
	}
}

namespace Nop.Services.Common
{
	public interface IMiscPlugin : IPlugin { }
}
