// Stand-in for nopCommerce: events to IConsumer<T> and the entity cache consumer (Nop.Services.Events, Nop.Services.Caching).
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Plugins;

namespace Nop.Services.Events
{
	public interface IConsumer<T>
	{
		Task HandleEventAsync(T eventMessage);
	}

	public interface IEventPublisher
	{
		Task PublishAsync<TEvent>(TEvent @event);
	}

	public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
	{
		/// <summary>
		/// A consumer that throws here ends the loop and the exception reaches the caller, unlike
		/// nopCommerce's publisher, which catches and logs each consumer's exception and goes on to
		/// the next consumer.
		/// </summary>
		public async Task PublishAsync<TEvent>(TEvent @event)
		{
			foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
				if (PluginManager.IsAssemblyActive(consumer.GetType().Assembly))
					await consumer.HandleEventAsync(@event);
		}
	}
}

namespace Nop.Services.Caching
{
	public abstract class CacheEventConsumer<TEntity> : Events.IConsumer<EntityInsertedEvent<TEntity>>, Events.IConsumer<EntityUpdatedEvent<TEntity>>, Events.IConsumer<EntityDeletedEvent<TEntity>>
		where TEntity : BaseEntity
	{
		protected readonly IStaticCacheManager _staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

		protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

		protected virtual Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters) => _staticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

		protected virtual Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters) => _staticCacheManager.RemoveAsync(cacheKey, cacheKeyParameters);

		public virtual Task HandleEventAsync(EntityInsertedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
		public virtual Task HandleEventAsync(EntityUpdatedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
		public virtual Task HandleEventAsync(EntityDeletedEvent<TEntity> eventMessage) => ClearCacheAsync(eventMessage.Entity);
	}
}
