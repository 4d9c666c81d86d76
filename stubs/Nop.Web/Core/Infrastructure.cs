// Stand-in for nopCommerce: startup contract, engine (service resolution), file provider and AutoMapper set-up.
using AutoMapper;
using Microsoft.AspNetCore.Http;

namespace Nop.Core.Infrastructure
{
	public interface INopStartup
	{
		void ConfigureServices(IServiceCollection services, IConfiguration configuration);
		void Configure(IApplicationBuilder application);
		int Order { get; }
	}

	public class NopEngine
	{
		private static readonly AsyncLocal<IServiceProvider> _ambient = new();
		public IServiceProvider ServiceProvider { get; set; }

		public async Task RunInScopeAsync(Func<IServiceProvider, Task> work)
		{
			await using var scope = ServiceProvider.CreateAsyncScope();
			var old = _ambient.Value;
			_ambient.Value = scope.ServiceProvider;
			try { await work(scope.ServiceProvider); }
			finally { _ambient.Value = old; }
		}

		/// <summary>
		/// Outside a request or RunInScopeAsync, this stub creates one scope per async flow and
		/// keeps it. nopCommerce falls back to the root ServiceProvider in that case.
		/// </summary>
		private IServiceProvider GetProvider() =>
			ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices ?? _ambient.Value ?? (_ambient.Value = ServiceProvider.CreateScope().ServiceProvider);

		public T Resolve<T>() where T : class => (T)Resolve(typeof(T));
		public object Resolve(Type type) => GetProvider().GetService(type);
	}

	public static class EngineContext
	{
		public static NopEngine Current { get; } = new();
	}

	public interface INopFileProvider
	{
		string MapPath(string path);
		bool FileExists(string filePath);
	}

	public class NopFileProvider(IWebHostEnvironment env) : INopFileProvider
	{
		public string MapPath(string path)
		{
			path = path.Replace('\\', '/');
			if (path.StartsWith("~/")) path = path[2..];
			return Path.Combine(env.ContentRootPath, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}
		public bool FileExists(string filePath) => File.Exists(filePath);
	}
}

namespace Nop.Core.Infrastructure.Mapper
{
	public abstract class BaseMapperProfile : Profile { }

	public static class AutoMapperConfiguration
	{
		public static IMapper Mapper { get; private set; }

		public static void Init(IEnumerable<Type> profileTypes)
		{
			var config = new MapperConfiguration(cfg =>
			{
				foreach (var t in profileTypes)
					cfg.AddProfile((Profile)Activator.CreateInstance(t));
			});
			Mapper = config.CreateMapper();
		}
	}
}
