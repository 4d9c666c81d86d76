// Stand-in for nopCommerce: Nop.Core basics (entities, paged list, contexts, settings marker, session and caching).
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Customers;

namespace Nop.Core
{
	public abstract partial class BaseEntity
	{
		/// <summary>
		/// In this stub BaseEntity carries linq2db key and identity attributes. nopCommerce's
		/// BaseEntity has no attributes and maps its key through its own mapping schema.
		/// </summary>
		[LinqToDB.Mapping.PrimaryKey, LinqToDB.Mapping.Identity]
		public int Id { get; set; }
	}

	public interface IPagedList<T> : IList<T>
	{
		int PageIndex { get; }
		int PageSize { get; }
		int TotalCount { get; }
		int TotalPages { get; }
	}

	public class PagedList<T> : List<T>, IPagedList<T>
	{
		public PagedList(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount) : base(items)
		{
			PageIndex = pageIndex; PageSize = pageSize; TotalCount = totalCount;
			TotalPages = pageSize > 0 ? (int)((totalCount + (long)pageSize - 1) / pageSize) : 0;
		}
		public int PageIndex { get; }
		public int PageSize { get; }
		public int TotalCount { get; }
		public int TotalPages { get; }
	}

	public interface IWorkContext
	{
		Task<Customer> GetCurrentCustomerAsync();
		Task SetCurrentCustomerAsync(Customer customer = null);
		Customer OriginalCustomerIfImpersonated { get; }
		Task<Language> GetWorkingLanguageAsync();
	}

	public interface IStoreContext
	{
		Task<Store> GetCurrentStoreAsync();
		Task<int> GetActiveStoreScopeConfigurationAsync();
	}

	public interface IWebHelper
	{
		string GetStoreLocation(bool? useSsl = null);
		string GetThisPageUrl(bool includeQueryString);
	}
}

namespace Nop.Core.Configuration
{
	public interface ISettings { }
}

namespace Nop.Core.Http.Extensions
{
	public static class SessionExtensions
	{
		public static async Task SetAsync<T>(this ISession session, string key, T value)
		{
			await session.LoadAsync();
			session.SetString(key, JsonSerializer.Serialize(value));
		}

		public static async Task<T> GetAsync<T>(this ISession session, string key)
		{
			await session.LoadAsync();
			var value = session.GetString(key);
			return value == null ? default : JsonSerializer.Deserialize<T>(value);
		}

		public static async Task RemoveAsync(this ISession session, string key)
		{
			await session.LoadAsync();
			session.Remove(key);
		}
	}
}

namespace Nop.Core.Caching
{
	public class CacheKey
	{
		public CacheKey(string key, params string[] prefixes) { Key = key; Prefixes = prefixes?.ToList() ?? new(); }
		public string Key { get; protected set; }
		public List<string> Prefixes { get; protected set; }
		public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
		{
			var args = keyObjects.Select(createCacheKeyParameters).ToArray();
			return new CacheKey(args.Length > 0 ? string.Format(Key, args) : Key, Prefixes.Select(p => args.Length > 0 ? string.Format(p, args) : p).ToArray());
		}
	}

	public interface IStaticCacheManager
	{
		CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
		Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
		Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
		Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
		Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
		Task ClearAsync();
	}

	public class MemoryCacheManager : IStaticCacheManager
	{
		private readonly ConcurrentDictionary<string, (object Value, List<string> Prefixes)> _items = new(StringComparer.OrdinalIgnoreCase);

		private static object KeyParam(object o) => o switch { BaseEntity e => e.Id, bool b => b.ToString().ToLowerInvariant(), _ => o };

		public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) => cacheKey.Create(KeyParam, cacheKeyParameters);

		/// <summary>
		/// In this stub an entry stays until it is removed or the cache is cleared, since no cache
		/// time is tracked. nopCommerce's memory cache lets each entry expire after its key's cache
		/// time.
		/// </summary>
		public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
		{
			if (_items.TryGetValue(key.Key, out var item))
				return (T)item.Value;
			var value = await acquire();
			_items[key.Key] = (value, key.Prefixes);
			return value;
		}

		public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

		public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
		{
			_items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
			return Task.CompletedTask;
		}

		public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
		{
			if (prefixParameters?.Length > 0)
				prefix = string.Format(prefix, prefixParameters.Select(KeyParam).ToArray());
			foreach (var (key, item) in _items)
				if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || item.Prefixes.Any(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
					_items.TryRemove(key, out _);
			return Task.CompletedTask;
		}

		public Task ClearAsync() { _items.Clear(); return Task.CompletedTask; }
	}
}

namespace Nop.Core.Events
{
	public class EntityInsertedEvent<T>(T entity) where T : BaseEntity { public T Entity { get; } = entity; }
	public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity { public T Entity { get; } = entity; }
	public class EntityDeletedEvent<T>(T entity) where T : BaseEntity { public T Entity { get; } = entity; }
}
