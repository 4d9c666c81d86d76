// Stand-in for nopCommerce: stores, date-time helper, log, notifications, theme (Nop.Services.*).
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores
{
	public interface IStoreService
	{
		Task<IList<Store>> GetAllStoresAsync();
		Task<Store> GetStoreByIdAsync(int storeId);
	}

	public class StoreService(IRepository<Store> storeRepository, IStaticCacheManager cache) : IStoreService
	{
		public Task<IList<Store>> GetAllStoresAsync() => cache.GetAsync(new CacheKey("Nop.store.all", "Nop.store."),
			async () => (IList<Store>)await storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToListAsync());

		public async Task<Store> GetStoreByIdAsync(int storeId) => (await GetAllStoresAsync()).FirstOrDefault(s => s.Id == storeId);
	}
}

namespace Nop.Services.Helpers
{
	public interface IDateTimeHelper
	{
		Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
		DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone);
		DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
		Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
	}

	public class DateTimeHelper(DateTimeSettings dateTimeSettings) : IDateTimeHelper
	{
		/// <summary>
		/// Uses only the store's default zone, or UTC when none is set. nopCommerce also uses the
		/// customer's own time zone when customers are allowed to set one.
		/// </summary>
		public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(string.IsNullOrEmpty(dateTimeSettings.DefaultStoreTimeZoneId)
			? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(dateTimeSettings.DefaultStoreTimeZoneId));

		public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
		{
			dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
			var source = sourceDateTimeKind == DateTimeKind.Local ? TimeZoneInfo.Local : TimeZoneInfo.Utc;
			return ConvertToUserTime(dt, source, await GetCurrentTimeZoneAsync());
		}

		public DateTime ConvertToUserTime(DateTime dt, TimeZoneInfo sourceTimeZone, TimeZoneInfo destinationTimeZone) =>
			TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone, destinationTimeZone);

		public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
			DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone), DateTimeKind.Utc);
	}
}

namespace Nop.Services.Logging
{
	public interface ILogger
	{
		Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
	}

	public class DefaultLogger(IRepository<Log> logRepository, IWebHelper webHelper) : ILogger
	{
		public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => logRepository.InsertAsync(new Log
		{
			LogLevelId = 40, ShortMessage = message, FullMessage = exception?.ToString() ?? "", CustomerId = customer?.Id, PageUrl = webHelper.GetThisPageUrl(true), CreatedOnUtc = DateTime.UtcNow
		}, false);
	}
}

namespace Nop.Services.Messages
{
	public enum NotifyType { Success, Error, Warning }

	public class NotifyData
	{
		public NotifyType Type { get; set; }
		public string Message { get; set; }
		public bool Encode { get; set; }
	}

	public interface INotificationService
	{
		void SuccessNotification(string message, bool encode = true);
		void ErrorNotification(string message, bool encode = true);
	}

	public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
	{
		public const string TEMPDATA_KEY = "nop.notifications";

		private void Add(NotifyType type, string message, bool encode)
		{
			var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
			var list = tempData.Peek(TEMPDATA_KEY) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();
			list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
			tempData[TEMPDATA_KEY] = JsonSerializer.Serialize(list);
		}

		public static List<NotifyData> Take(ITempDataDictionary tempData) =>
			tempData[TEMPDATA_KEY] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();

		public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
		public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);
	}
}

namespace Nop.Services.Themes
{
	public interface IThemeContext
	{
		Task<string> GetWorkingThemeNameAsync();
	}

	public class ThemeContext : IThemeContext
	{
		/// <summary>
		/// Always gives DefaultClean in this stub. nopCommerce's ThemeContext picks the theme from
		/// store settings and, where allowed, from the customer's choice.
		/// </summary>
		public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
	}
}

namespace Nop.Services.Seo
{
	using Microsoft.AspNetCore.Mvc;
	public static class SeoExtensions
	{
		public static string SafeReturnUrl(this IUrlHelper url, string returnUrl) =>
			!string.IsNullOrEmpty(returnUrl) && url.IsLocalUrl(returnUrl) ? returnUrl : url.RouteUrl("Homepage");
	}
}
