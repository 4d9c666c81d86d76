// Stand-in for nopCommerce: settings stored per store in the Setting table (Nop.Services.Configuration).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Configuration
{
	public static class NopSettingsDefaults
	{
		public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
	}

	public interface ISettingService
	{
		Task<T> LoadSettingAsync<T>(int storeId = 0);
		Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
		Task SaveSettingAsync<T>(T settings, int storeId = 0);
		Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true);
		Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true);
		Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0);
		Task DeleteSettingAsync<T>();
		Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0);
		Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
		Task SetSettingAsync(string key, string value, int storeId = 0, bool clearCache = true);
		string GetSettingKey<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector);
		Task ClearCacheAsync();
	}

	public class SettingService(IRepository<Setting> settingRepository, IRepository<LocalizedProperty> localizedPropertyRepository, IStaticCacheManager cache) : ISettingService
	{
		private static IEnumerable<PropertyInfo> Props(Type t) => t.GetProperties().Where(p => p.CanRead && p.CanWrite);
		private static string Key(Type t, string prop) => $"{t.Name}.{prop}".ToLowerInvariant();

		private Task<Dictionary<string, List<Setting>>> GetAllAsync() => cache.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey,
			async () => (await settingRepository.Table.ToListAsync()).GroupBy(s => s.Name.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList()));

		public static string ToValue(object value) => value switch
		{
			null => "",
			IEnumerable<string> list => string.Join(",", list),
			_ => TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)
		};

		public static object FromValue(string value, Type type)
		{
			if (type == typeof(string)) return value;
			if (type.IsAssignableFrom(typeof(List<string>))) return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
		}

		public async Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
		{
			if (!(await GetAllAsync()).TryGetValue(key.Trim().ToLowerInvariant(), out var list)) return null;
			return list.FirstOrDefault(s => s.StoreId == storeId) ?? (loadSharedValueIfNotFound && storeId > 0 ? list.FirstOrDefault(s => s.StoreId == 0) : null);
		}

		public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
		{
			var settings = (ISettings)Activator.CreateInstance(type);
			foreach (var p in Props(type))
			{
				var setting = await GetSettingAsync(Key(type, p.Name), storeId, true);
				if (setting == null) continue;
				// A conversion error is swallowed only for a reference-type property or an empty
				// stored value, so bad text for a value-type property throws. nopCommerce instead
				// skips any setting whose converter cannot convert from a string or reports the
				// value as not valid.
				try { p.SetValue(settings, FromValue(setting.Value ?? "", p.PropertyType)); } catch (Exception) when (!p.PropertyType.IsValueType || setting.Value == "") { }
			}
			return settings;
		}

		public async Task<T> LoadSettingAsync<T>(int storeId = 0) => (T)await LoadSettingAsync(typeof(T), storeId);

		public async Task SetSettingAsync(string key, string value, int storeId = 0, bool clearCache = true)
		{
			key = key.Trim().ToLowerInvariant();
			var setting = await settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
			if (setting == null)
				await settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
			else if (setting.Value != value)
			{
				setting.Value = value;
				await settingRepository.UpdateAsync(setting);
			}
			if (clearCache) await ClearCacheAsync();
		}

		public async Task SaveSettingAsync<T>(T settings, int storeId = 0)
		{
			foreach (var p in Props(typeof(T)))
				await SetSettingAsync(Key(typeof(T), p.Name), ToValue(p.GetValue(settings)), storeId, false);
			await ClearCacheAsync();
		}

		public string GetSettingKey<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector) =>
			keySelector.Body is MemberExpression { Member: PropertyInfo p } ? Key(typeof(T), p.Name) : throw new ArgumentException("Expression must select a property", nameof(keySelector));

		public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) =>
			SetSettingAsync(GetSettingKey(settings, keySelector), ToValue(keySelector.Compile()(settings)), storeId, clearCache);

		public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true)
		{
			if (overrideForStore || storeId == 0)
				await SaveSettingAsync(settings, keySelector, storeId, clearCache);
			else
				await DeleteSettingAsync(settings, keySelector, storeId);
		}

		public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) =>
			await GetSettingAsync(GetSettingKey(settings, keySelector), storeId) != null;

		private async Task DeleteAsync(IList<Setting> rows)
		{
			foreach (var s in rows)
			{
				var id = s.Id;
				foreach (var lp in await localizedPropertyRepository.Table.Where(l => l.LocaleKeyGroup == "Setting" && l.EntityId == id).ToListAsync())
					await localizedPropertyRepository.DeleteAsync(lp);
				await settingRepository.DeleteAsync(s);
			}
			await ClearCacheAsync();
		}

		public async Task DeleteSettingAsync<T>()
		{
			var keys = Props(typeof(T)).Select(p => Key(typeof(T), p.Name)).ToList();
			await DeleteAsync(await settingRepository.Table.Where(s => keys.Contains(s.Name)).ToListAsync());
		}

		public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
		{
			var key = GetSettingKey(settings, keySelector);
			await DeleteAsync(await settingRepository.Table.Where(s => s.Name == key && s.StoreId == storeId).ToListAsync());
		}

		public Task ClearCacheAsync() => cache.RemoveByPrefixAsync("Nop.setting.");
	}
}
