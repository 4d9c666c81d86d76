// Stand-in for nopCommerce: Nop.Web models, model factories and base controllers that the plug-in uses.
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Customer;

namespace Nop.Web.Areas.Admin.Models.Common
{
	public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

	public partial record SystemWarningModel : BaseNopModel
	{
		public SystemWarningLevel Level { get; set; }
		public string Text { get; set; }
		public bool DontEncode { get; set; }
	}

	public class SystemWarningCreatedEvent
	{
		public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
	}
}

namespace Nop.Web.Areas.Admin.Models.Customers
{
	public partial record CustomerModel : BaseNopEntityModel
	{
		public string Email { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string FullName { get; set; }
		public bool Active { get; set; }
		public string CustomerRoleNames { get; set; }
		public DateTime CreatedOn { get; set; }
		public DateTime? LastLoginDate { get; set; }
	}
}

namespace Nop.Web.Areas.Admin.Factories
{
	public interface IBaseAdminModelFactory
	{
		Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null);
	}

	public class BaseAdminModelFactory(IStoreService storeService, ILocalizationService localizationService) : IBaseAdminModelFactory
	{
		public async Task PrepareStoresAsync(IList<SelectListItem> items, bool withSpecialDefaultItem = true, string defaultItemText = null)
		{
			ArgumentNullException.ThrowIfNull(items);
			if (withSpecialDefaultItem)
				items.Add(new SelectListItem(defaultItemText ?? await localizationService.GetResourceAsync("Admin.Common.All"), "0"));
			foreach (var store in await storeService.GetAllStoresAsync())
				items.Add(new SelectListItem(store.Name, store.Id.ToString()));
		}
	}
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
	public static class MappingExtensions
	{
		public static TModel ToSettingsModel<TModel>(this ISettings settings) where TModel : BaseNopModel, ISettingsModel =>
			AutoMapperConfiguration.Mapper.Map<TModel>(settings);

		public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings) where TSettings : class, ISettings where TModel : BaseNopModel, ISettingsModel =>
			AutoMapperConfiguration.Mapper.Map(model, settings);
	}
}

namespace Nop.Web.Areas.Admin.Controllers
{
	/// <summary>
	/// Compared with nopCommerce's base admin controller, this stub lacks the IP-address and vendor
	/// validation filters.
	/// </summary>
	[Area(AreaNames.ADMIN)]
	[AutoValidateAntiforgeryToken]
	[CheckPermission(Nop.Services.Security.StandardPermission.Security.ACCESS_ADMIN_PANEL)]
	public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController { }
}

namespace Nop.Web.Controllers
{
	/// <summary>
	/// No filters are attached here, so none of nopCommerce's public-store checks run, such as
	/// closed-store, public-store access or language SEO code checks.
	/// </summary>
	public abstract class BasePublicController : Nop.Web.Framework.Controllers.BaseController { }
}

namespace Nop.Web.Models.Customer
{
	public partial record CustomerNavigationModel : BaseNopModel
	{
		public IList<CustomerNavigationItemModel> CustomerNavigationItems { get; set; } = new List<CustomerNavigationItemModel>();
		public int SelectedTab { get; set; }
	}

	public partial record CustomerNavigationItemModel : BaseNopModel
	{
		public string RouteName { get; set; }
		public string Title { get; set; }
		public int Tab { get; set; }
		public string ItemClass { get; set; }
	}

	public record LoginModel : BaseNopModel
	{
		public string Email { get; set; }
		public string Password { get; set; }
		public string ReturnUrl { get; set; }
	}

	public record RegisterModel : BaseNopModel
	{
		public string Email { get; set; }
		public string Password { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
	}

	public record CustomerInfoModel : BaseNopModel
	{
		public string Email { get; set; }
		public string FullName { get; set; }
		public CustomerNavigationModel NavigationModel { get; set; }
	}
}

namespace Nop.Web.Models.Common
{
	public record LanguageSelectorModel : BaseNopModel
	{
		public IList<Nop.Core.Domain.Localization.Language> AvailableLanguages { get; set; }
		public int CurrentLanguageId { get; set; }
	}
}

namespace Nop.Web.Factories
{
	public interface ICustomerModelFactory
	{
		Task<CustomerNavigationModel> PrepareCustomerNavigationModelAsync(int selectedTabId = 0);
	}

	public class CustomerModelFactory(ILocalizationService localizationService) : ICustomerModelFactory
	{
		public const int CUSTOMER_INFO_TAB = 0;

		/// <summary>
		/// Only the customer info tab is built in this stub. nopCommerce also adds further account
		/// tabs, such as addresses and orders, according to its settings.
		/// </summary>
		public async Task<CustomerNavigationModel> PrepareCustomerNavigationModelAsync(int selectedTabId = 0) => new()
		{
			SelectedTab = selectedTabId,
			CustomerNavigationItems = [new() { RouteName = "CustomerInfo", Title = await localizationService.GetResourceAsync("Account.CustomerInfo"), Tab = CUSTOMER_INFO_TAB, ItemClass = "customer-info" }]
		};
	}
}
