// Stand-in for nopCommerce: Nop.Web.Framework (contexts, models, filters, controllers, routing, widget zones, menu).
using System.ComponentModel;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
	public static class AreaNames { public const string ADMIN = "Admin"; }

	public class WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, IStoreContext storeContext, ILanguageService languageService) : IWorkContext
	{
		public const string CUSTOMER_COOKIE = ".Nop.Customer", LANGUAGE_COOKIE = ".Nop.Language";
		private Customer _customer;
		private Language _language;
		private HttpContext Http => httpContextAccessor.HttpContext;

		/// <summary>
		/// Always null in this stub, so impersonation never applies. nopCommerce returns the
		/// original customer while an administrator is impersonating another.
		/// </summary>
		public Customer OriginalCustomerIfImpersonated => null;

		private void SetCookie(string name, string value)
		{
			if (Http?.Response.HasStarted != false) return;
			if (value == null) Http.Response.Cookies.Delete(name);
			else if (Http.Request.Cookies[name] != value) Http.Response.Cookies.Append(name, value, new() { HttpOnly = true, Expires = DateTimeOffset.UtcNow.AddYears(1), IsEssential = true });
		}

		private async Task<Customer> ByCookieAsync(string value, bool registered)
		{
			var c = Guid.TryParse(value, out var guid) ? await customerService.GetCustomerByGuidAsync(guid) : null;
			return c != null && c.Active && !c.Deleted && !c.RequireReLogin && await customerService.IsRegisteredAsync(c) == registered ? c : null;
		}

		public async Task<Customer> GetCurrentCustomerAsync()
		{
			if (_customer != null || Http == null) return _customer;
			var customer = (Http.User.Identity?.IsAuthenticated == true ? await ByCookieAsync(Http.User.FindFirstValue(ClaimTypes.NameIdentifier), true) : null)
				?? await ByCookieAsync(Http.Request.Cookies[CUSTOMER_COOKIE], false)
				?? await customerService.InsertGuestCustomerAsync((await storeContext.GetCurrentStoreAsync()).Id);
			await SetCurrentCustomerAsync(customer);
			return customer;
		}

		public Task SetCurrentCustomerAsync(Customer customer = null)
		{
			_customer = customer;
			SetCookie(CUSTOMER_COOKIE, customer?.CustomerGuid.ToString());
			return Task.CompletedTask;
		}

		/// <summary>
		/// In this stub the working language comes from a languageid query value or a cookie.
		/// nopCommerce keeps the chosen language with the customer and can also take it from the
		/// route.
		/// </summary>
		public async Task<Language> GetWorkingLanguageAsync()
		{
			if (_language != null) return _language;
			var languages = await languageService.GetAllLanguagesAsync();
			if (int.TryParse(Http?.Request.Query["languageid"], out var id) && languages.Any(l => l.Id == id))
				SetCookie(LANGUAGE_COOKIE, id.ToString());
			else int.TryParse(Http?.Request.Cookies[LANGUAGE_COOKIE], out id);
			return _language = languages.FirstOrDefault(l => l.Id == id) ?? languages.First();
		}
	}

	public class WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService) : IStoreContext
	{
		public const string STORE_SCOPE_COOKIE = ".Nop.StoreScope";

		public async Task<Store> GetCurrentStoreAsync()
		{
			var stores = await storeService.GetAllStoresAsync();
			var host = httpContextAccessor.HttpContext?.Request.Host.Host;
			return stores.FirstOrDefault(s => host != null && (s.Hosts ?? "").Split(',', StringSplitOptions.TrimEntries).Contains(host, StringComparer.OrdinalIgnoreCase)) ?? stores.First();
		}

		public async Task<int> GetActiveStoreScopeConfigurationAsync()
		{
			var stores = await storeService.GetAllStoresAsync();
			// In this stub the admin store scope is read from a cookie. nopCommerce stores it as
			// an attribute of the current customer.
			return stores.Count > 1 && int.TryParse(httpContextAccessor.HttpContext?.Request.Cookies[STORE_SCOPE_COOKIE], out var id) && stores.Any(s => s.Id == id) ? id : 0;
		}
	}

	public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
	{
		public string GetStoreLocation(bool? useSsl = null)
		{
			var r = httpContextAccessor.HttpContext?.Request;
			return r == null ? "" : $"{(useSsl == true ? "https" : r.Scheme)}://{r.Host}{r.PathBase}/";
		}

		public string GetThisPageUrl(bool includeQueryString)
		{
			var r = httpContextAccessor.HttpContext?.Request;
			return r == null ? "" : $"{r.Scheme}://{r.Host}{r.PathBase}{r.Path}{(includeQueryString ? r.QueryString.Value : "")}";
		}
	}
}

namespace Nop.Web.Framework.Models
{
	public partial record BaseNopModel { }

	public partial record BaseNopEntityModel : BaseNopModel
	{
		public virtual int Id { get; set; }
	}

	public partial record BaseSearchModel : BaseNopModel
	{
		public int Draw { get; set; }
		public int Start { get; set; }
		public int Length { get; set; }
		private int? _page, _pageSize;
		public int Page { get => _page ?? (Length > 0 ? Start / Length + 1 : 1); set => _page = value; }
		public int PageSize { get => _pageSize ?? (Length > 0 ? Length : 15); set => _pageSize = value; }
		public string AvailablePageSizes { get; set; }

		public void SetGridPageSize(int pageSize = 15, string availablePageSizes = "7,15,20,50,100")
		{
			Start = 0;
			Length = PageSize = pageSize;
			AvailablePageSizes = availablePageSizes;
		}
	}

	public partial record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
	{
		public IEnumerable<T> Data { get; set; }
		public int Draw { get; set; }
		public int RecordsFiltered { get; set; }
		public int RecordsTotal { get; set; }
	}

	public interface ISettingsModel
	{
		int ActiveStoreScopeConfiguration { get; set; }
	}

	public interface ILocalizedLocaleModel
	{
		int LanguageId { get; set; }
	}

	public interface ILocalizedModel<TLocalizedModel> where TLocalizedModel : ILocalizedLocaleModel
	{
		IList<TLocalizedModel> Locales { get; set; }
	}
}

namespace Nop.Web.Framework.Models.Extensions
{
	public static class PagedListModelExtensions
	{
		public static async Task<TListModel> PrepareToGridAsync<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
			IPagedList<TObject> objectList, Func<IAsyncEnumerable<TModel>> dataFillFunction)
			where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
		{
			var data = new List<TModel>();
			await foreach (var item in dataFillFunction())
				data.Add(item);
			listModel.Data = data;
			listModel.Draw = searchModel?.Draw ?? 0;
			listModel.RecordsTotal = listModel.RecordsFiltered = objectList?.TotalCount ?? 0;
			return listModel;
		}
	}
}

namespace Nop.Web.Framework.Extensions
{
	public static class CommonExtensions
	{
		public static bool SelectionIsNotPossible(this IList<SelectListItem> items, bool ignoreZeroValue = true) =>
			items == null || items.Count(i => !ignoreZeroValue || i.Value != "0") < 2;
	}
}

namespace Nop.Web.Framework.Mvc
{
	public class NullJsonResult : JsonResult
	{
		public NullJsonResult() : base(null) { }
	}
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
	public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
	{
		public string ResourceKey { get; } = resourceKey;
		public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
	}
}

namespace Nop.Web.Framework.Mvc.Filters
{
	public class CheckPermissionAttribute : TypeFilterAttribute
	{
		public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter)) => Arguments = [permissionSystemName];

		private class CheckPermissionFilter(string permissionSystemName, IPermissionService permissionService, IWorkContext workContext, ICustomerService customerService) : IAsyncAuthorizationFilter
		{
			public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
			{
				if (await permissionService.AuthorizeAsync(permissionSystemName)) return;
				context.Result = await customerService.IsRegisteredAsync(await workContext.GetCurrentCustomerAsync())
					? new ContentResult { StatusCode = 403, Content = "Access denied" } : new ChallengeResult();
			}
		}
	}

	public class HttpsRequirementAttribute(bool requireHttps = true) : ActionFilterAttribute
	{
		public override void OnActionExecuting(ActionExecutingContext context)
		{
			var r = context.HttpContext.Request;
			if (requireHttps && !r.IsHttps && HttpMethods.IsGet(r.Method))
				context.Result = new RedirectResult($"https://{r.Host}{r.PathBase}{r.Path}{r.QueryString}");
		}
	}
}

namespace Nop.Web.Framework.Mvc.Routing
{
	public interface IRouteProvider
	{
		void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
		int Priority { get; }
	}

	public abstract class BaseRouteProvider
	{
		/// <summary>
		/// Always empty in this stub. nopCommerce returns a language route segment pattern when
		/// SEO-friendly URLs for languages are enabled.
		/// </summary>
		protected string GetLanguageRoutePattern() => "";
	}
}

namespace Nop.Web.Framework.Mvc.Razor
{
	public abstract class NopRazorPage<TModel> : RazorPage<TModel>
	{
		/// <summary>
		/// Returns a plain string and takes no format arguments. nopCommerce's T formats arguments
		/// into the resource and returns a LocalizedString that renders as HTML.
		/// </summary>
		public string T(string resourceKey) => Context.RequestServices.GetRequiredService<ILocalizationService>().GetResourceAsync(resourceKey).GetAwaiter().GetResult();
	}
}

namespace Nop.Web.Framework.Controllers
{
	public abstract class BaseController : Controller
	{
		protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService, IList<TLocalizedModelLocal> locales,
			Func<TLocalizedModelLocal, int, Task> configure) where TLocalizedModelLocal : ILocalizedLocaleModel, new()
		{
			foreach (var language in await languageService.GetAllLanguagesAsync(true))
			{
				var locale = new TLocalizedModelLocal { LanguageId = language.Id };
				if (configure != null) await configure(locale, locale.LanguageId);
				locales.Add(locale);
			}
		}
	}
}

namespace Nop.Web.Framework.Components
{
	public abstract class NopViewComponent : ViewComponent
	{
		protected Task<IViewComponentResult> ViewAsync(string viewName) => Task.FromResult<IViewComponentResult>(View(viewName));
		protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) => Task.FromResult<IViewComponentResult>(View(viewName, model));
	}
}

namespace Nop.Web.Framework.Infrastructure
{
	public static class PublicWidgetZones
	{
		public static string BodyStartHtmlTagAfter => "body_start_html_tag_after";
		public static string BodyEndHtmlTagBefore => "body_end_html_tag_before";
		public static string LoginBottom => "login_bottom";
		public static string RegisterBottom => "register_bottom";
		public static string AccountNavigationAfter => "account_navigation_after";
	}

	public static class AdminWidgetZones
	{
		public static string CustomerDetailsBlock => "admin_customer_details_block";
	}
}

namespace Nop.Web.Framework.Menu
{
	public class AdminMenuItem
	{
		public string SystemName { get; set; }
		public string Title { get; set; }
		public string Url { get; set; }
		public bool Visible { get; set; } = true;
		public string IconClass { get; set; }
		public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();
	}
}

namespace Nop.Web.Framework.Events
{
	public class AdminMenuCreatedEvent(Menu.AdminMenuItem rootMenuItem)
	{
		public Menu.AdminMenuItem RootMenuItem { get; } = rootMenuItem;
	}
}
