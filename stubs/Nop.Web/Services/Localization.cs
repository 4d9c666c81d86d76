// Stand-in for nopCommerce: languages, locale resources and localized settings (Nop.Services.Localization).
using System.ComponentModel;
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Localization
{
	public interface ILanguageService
	{
		Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
		Task<Language> GetLanguageByIdAsync(int languageId);
	}

	public class LanguageService(IRepository<Language> languageRepository, IStaticCacheManager cache) : ILanguageService
	{
		/// <summary>
		/// This stub ignores storeId and returns every language that passes the published filter.
		/// nopCommerce's service keeps only the languages mapped to that store when storeId is
		/// above zero.
		/// </summary>
		public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
			cache.GetAsync(new CacheKey($"Nop.language.all.{showHidden}", "Nop.language."), async () =>
				(IList<Language>)await languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListAsync());

		public async Task<Language> GetLanguageByIdAsync(int languageId) => (await GetAllLanguagesAsync(true)).FirstOrDefault(l => l.Id == languageId);
	}

	public interface ILocalizationService
	{
		Task<string> GetResourceAsync(string resourceKey);
		Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false);
		Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
		Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
		Task<TPropType> GetLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector,
			int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true);
		Task SaveLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector, int languageId, TPropType value);
	}

	public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<LocalizedProperty> localizedPropertyRepository,
		ILanguageService languageService, ISettingService settingService, IWorkContext workContext, IStaticCacheManager cache) : ILocalizationService
	{
		private const string SETTING_GROUP = "Setting";

		private Task<Dictionary<string, string>> GetAllResourcesAsync(int languageId) =>
			cache.GetAsync(new CacheKey($"Nop.lsr.all.{languageId}", "Nop.lsr."), async () =>
				(await resourceRepository.Table.Where(r => r.LanguageId == languageId).ToListAsync())
					.GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().ResourceValue));

		public async Task<string> GetResourceAsync(string resourceKey) => await GetResourceAsync(resourceKey, (await workContext.GetWorkingLanguageAsync()).Id);

		public async Task<string> GetResourceAsync(string resourceKey, int languageId, string defaultValue = "", bool returnEmptyIfNotFound = false)
		{
			if ((await GetAllResourcesAsync(languageId)).TryGetValue((resourceKey ?? "").Trim().ToLowerInvariant(), out var value))
				return value;
			return !string.IsNullOrEmpty(defaultValue) ? defaultValue : returnEmptyIfNotFound ? "" : resourceKey;
		}

		private async Task<IEnumerable<int>> LanguageIdsAsync(int? languageId) =>
			languageId.HasValue ? [languageId.Value] : (await languageService.GetAllLanguagesAsync(true)).Select(l => l.Id);

		public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
		{
			foreach (var langId in await LanguageIdsAsync(languageId))
			{
				var existing = (await resourceRepository.Table.Where(r => r.LanguageId == langId).ToListAsync())
					.GroupBy(r => r.ResourceName.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
				foreach (var (name, value) in resources)
				{
					if (existing.TryGetValue(name.ToLowerInvariant(), out var r))
					{
						if (r.ResourceValue == value) continue;
						r.ResourceValue = value;
						await resourceRepository.UpdateAsync(r, false);
					}
					else
						await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = langId, ResourceName = name, ResourceValue = value }, false);
				}
			}
			await cache.RemoveByPrefixAsync("Nop.lsr.");
		}

		public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
		{
			var names = resourceNames.Select(n => n.ToLowerInvariant()).ToHashSet();
			foreach (var langId in await LanguageIdsAsync(languageId))
				foreach (var r in (await resourceRepository.Table.Where(r => r.LanguageId == langId).ToListAsync()).Where(r => names.Contains(r.ResourceName.ToLowerInvariant())))
					await resourceRepository.DeleteAsync(r, false);
			await cache.RemoveByPrefixAsync("Nop.lsr.");
		}

		public async Task<TPropType> GetLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector,
			int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
		{
			var fallback = returnDefaultValue ? keySelector.Compile()(settings) : default;
			if (ensureTwoPublishedLanguages && (await languageService.GetAllLanguagesAsync()).Count < 2)
				return fallback;
			var key = settingService.GetSettingKey(settings, keySelector);
			var setting = await settingService.GetSettingAsync(key, storeId, true);
			if (setting == null)
				return fallback;
			var localized = await localizedPropertyRepository.Table.FirstOrDefaultAsync(p =>
				p.EntityId == setting.Id && p.LanguageId == languageId && p.LocaleKeyGroup == SETTING_GROUP && p.LocaleKey == key);
			if (string.IsNullOrEmpty(localized?.LocaleValue))
				return fallback;
			return (TPropType)SettingService.FromValue(localized.LocaleValue, typeof(TPropType));
		}

		public async Task SaveLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector, int languageId, TPropType value)
		{
			var key = settingService.GetSettingKey(settings, keySelector);
			var setting = await settingService.GetSettingAsync(key);
			if (setting == null)
			{
				await settingService.SaveSettingAsync(settings, keySelector);
				setting = await settingService.GetSettingAsync(key);
			}
			var text = SettingService.ToValue(value);
			var prop = await localizedPropertyRepository.Table.FirstOrDefaultAsync(p =>
				p.EntityId == setting.Id && p.LanguageId == languageId && p.LocaleKeyGroup == SETTING_GROUP && p.LocaleKey == key);
			if (prop != null && string.IsNullOrEmpty(text))
				await localizedPropertyRepository.DeleteAsync(prop);
			else if (prop != null)
			{
				prop.LocaleValue = text;
				await localizedPropertyRepository.UpdateAsync(prop);
			}
			else if (!string.IsNullOrEmpty(text))
				await localizedPropertyRepository.InsertAsync(new LocalizedProperty { EntityId = setting.Id, LanguageId = languageId, LocaleKeyGroup = SETTING_GROUP, LocaleKey = key, LocaleValue = text });
		}
	}
}
