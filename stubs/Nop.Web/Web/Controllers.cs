// Stand-in for nopCommerce: the store's public and admin controllers and the widget zone view component.
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Cms;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Customers;
using Nop.Web.Factories;
using Nop.Web.Framework;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Models.Customer;

namespace Nop.Web.Controllers
{
	public class HomeController : BasePublicController
	{
		public IActionResult Index() => View();
	}

	[AutoValidateAntiforgeryToken]
	public class CustomerController(ICustomerService customerService, ICustomerRegistrationService registrationService, IWorkContext workContext, ICustomerModelFactory customerModelFactory) : BasePublicController
	{
		public IActionResult Login(string returnUrl) => View(new LoginModel { ReturnUrl = returnUrl });

		[HttpPost]
		public async Task<IActionResult> Login(LoginModel model)
		{
			var result = await registrationService.ValidateCustomerAsync(model.Email, model.Password);
			if (result == CustomerLoginResults.Successful)
				return await registrationService.SignInCustomerAsync(await customerService.GetCustomerByEmailAsync(model.Email), Url.SafeReturnUrl(model.ReturnUrl));
			// These messages are fixed English text, while nopCommerce takes its login error
			// messages from locale resources in the working language.
			ModelState.AddModelError("", result switch
			{
				CustomerLoginResults.LockedOut => "The account is locked out for a while.",
				CustomerLoginResults.NotActive or CustomerLoginResults.Deleted => "The account is not active.",
				_ => "The e-mail or the password is wrong."
			});
			return View(model);
		}

		public IActionResult Register() => View(new RegisterModel());

		[HttpPost]
		public async Task<IActionResult> Register(RegisterModel model)
		{
			var customer = await workContext.GetCurrentCustomerAsync();
			var errors = await registrationService.RegisterCustomerAsync(customer, model.Email, model.Password, model.FirstName, model.LastName);
			foreach (var e in errors)
				ModelState.AddModelError("", e);
			if (errors.Count > 0)
				return View(model);
			return await registrationService.SignInCustomerAsync(customer, Url.RouteUrl("Homepage"));
		}

		public async Task<IActionResult> Logout()
		{
			await registrationService.SignOutAsync();
			return RedirectToRoute("Homepage");
		}

		public async Task<IActionResult> Info()
		{
			var customer = await workContext.GetCurrentCustomerAsync();
			if (!await customerService.IsRegisteredAsync(customer))
				return Challenge();
			return View(new CustomerInfoModel
			{
				Email = customer.Email,
				FullName = await customerService.GetCustomerFullNameAsync(customer),
				NavigationModel = await customerModelFactory.PrepareCustomerNavigationModelAsync(CustomerModelFactory.CUSTOMER_INFO_TAB)
			});
		}
	}
}

namespace Nop.Web.Components
{
	public class WidgetViewComponent(WidgetPluginManager widgetPluginManager) : NopViewComponent
	{
		public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
		{
			var html = new HtmlContentBuilder();
			var helper = HttpContext.RequestServices.GetRequiredService<IViewComponentHelper>();
			((IViewContextAware)helper).Contextualize(ViewContext);
			foreach (var plugin in await widgetPluginManager.LoadActivePluginsAsync(widgetZone))
				html.AppendHtml(await helper.InvokeAsync(plugin.GetWidgetViewComponent(widgetZone), new { widgetZone, additionalData }));
			return new HtmlContentViewComponentResult(html);
		}
	}
}

namespace Nop.Web.Areas.Admin.Controllers
{
	public class HomeController : BaseAdminController
	{
		/// <summary>
		/// The admin start page in this stub only redirects to the customer list, whereas
		/// nopCommerce shows its dashboard here.
		/// </summary>
		public IActionResult Index() => RedirectToAction("List", "Customer");
	}

	public class CustomerController(ICustomerService customerService) : BaseAdminController
	{
		private async Task<CustomerModel> ToModelAsync(Customer c) => new()
		{
			Id = c.Id, Email = c.Email, FirstName = c.FirstName, LastName = c.LastName, Active = c.Active, CreatedOn = c.CreatedOnUtc, LastLoginDate = c.LastLoginDateUtc,
			FullName = await customerService.GetCustomerFullNameAsync(c),
			CustomerRoleNames = string.Join(", ", (await customerService.GetCustomerRolesAsync(c)).Select(r => r.Name))
		};

		/// <summary>
		/// This stub requires the create/edit/delete permission even to list customers. In
		/// nopCommerce, the list and the edit page need only the customer view permission.
		/// </summary>
		[CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
		public async Task<IActionResult> List(string email)
		{
			var list = new List<CustomerModel>();
			foreach (var c in await customerService.GetAllCustomersAsync(email))
				list.Add(await ToModelAsync(c));
			return View(list);
		}

		[CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
		public async Task<IActionResult> Edit(int id)
		{
			var customer = await customerService.GetCustomerByIdAsync(id);
			return customer == null || customer.Deleted ? RedirectToAction("List") : View(await ToModelAsync(customer));
		}

		[HttpPost]
		[CheckPermission(StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE)]
		public async Task<IActionResult> Edit(CustomerModel model)
		{
			var customer = await customerService.GetCustomerByIdAsync(model.Id);
			// Unlike the GET action and nopCommerce's own edit handler, this stub does not turn
			// away a customer marked Deleted, so that customer can still be saved.
			if (customer == null) return RedirectToAction("List");
			customer.FirstName = model.FirstName;
			customer.LastName = model.LastName;
			customer.Active = model.Active;
			await customerService.UpdateCustomerAsync(customer);
			return RedirectToAction("Edit", new { id = customer.Id });
		}
	}

	[CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
	public class PluginController(PluginService pluginService, IServiceProvider serviceProvider) : BaseAdminController
	{
		public IActionResult List()
		{
			ViewBag.ConfigurationUrls = pluginService.GetPluginDescriptors().Where(d => d.Installed)
				.ToDictionary(d => d.SystemName, d => d.Instance<IPlugin>(serviceProvider).GetConfigurationPageUrl());
			return View(pluginService.GetPluginDescriptors());
		}

		[HttpPost]
		public async Task<IActionResult> Install(string systemName)
		{
			var d = pluginService.GetPluginDescriptors().FirstOrDefault(d => d.SystemName == systemName);
			if (d != null) await pluginService.InstallPluginAsync(d);
			return RedirectToAction("List");
		}

		[HttpPost]
		public async Task<IActionResult> Uninstall(string systemName)
		{
			var d = pluginService.GetPluginDescriptors().FirstOrDefault(d => d.SystemName == systemName);
			if (d != null) await pluginService.UninstallPluginAsync(d);
			return RedirectToAction("List");
		}
	}

	public class CommonController(IEventPublisher eventPublisher) : BaseAdminController
	{
		public async Task<IActionResult> Warnings()
		{
			// Only consumer-added warnings appear here, because the stub just publishes the event.
			// nopCommerce's model factory first adds its own system checks and then publishes the
			// event.
			var e = new SystemWarningCreatedEvent();
			await eventPublisher.PublishAsync(e);
			return View(e.SystemWarnings);
		}
	}

	public class SettingController : BaseAdminController
	{
		public IActionResult ChangeStoreScopeConfiguration(int storeid, string returnUrl)
		{
			// This stub keeps the store scope in a cookie and does not check that the store
			// exists. nopCommerce saves it as a customer generic attribute, and only when the
			// store exists or the id is 0.
			Response.Cookies.Append(WebStoreContext.STORE_SCOPE_COOKIE, storeid.ToString(), new() { HttpOnly = true, IsEssential = true });
			return Redirect(Url.SafeReturnUrl(returnUrl));
		}
	}
}
