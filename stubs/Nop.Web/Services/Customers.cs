// Stand-in for nopCommerce: customers, roles, password sign-in and permissions (Nop.Services.Customers, Nop.Services.Security).
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Data;

namespace Nop.Services.Customers
{
	public interface ICustomerService
	{
		Task<Customer> GetCustomerByIdAsync(int customerId);
		Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
		Task<Customer> GetCustomerByEmailAsync(string email);
		Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds);
		Task<IList<Customer>> GetAllCustomersAsync(string email = null);
		Task InsertCustomerAsync(Customer customer);
		Task UpdateCustomerAsync(Customer customer);
		Task<Customer> InsertGuestCustomerAsync(int storeId);
		Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer);
		Task AddCustomerRoleAsync(Customer customer, string roleSystemName);
		Task RemoveCustomerRoleAsync(Customer customer, string roleSystemName);
		Task<bool> IsRegisteredAsync(Customer customer);
		Task<bool> IsAdminAsync(Customer customer);
		Task<string> GetCustomerFullNameAsync(Customer customer);
	}

	public class CustomerService(IRepository<Customer> customers, IRepository<CustomerRole> roles, IRepository<CustomerCustomerRoleMapping> mappings) : ICustomerService
	{
		public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);
		public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) => customers.Table.FirstOrDefaultAsync(c => c.CustomerGuid == customerGuid);
		public Task<Customer> GetCustomerByEmailAsync(string email) => customers.Table.FirstOrDefaultAsync(c => c.Email == email.Trim().ToLower() && !c.Deleted);
		public async Task<IList<Customer>> GetCustomersByIdsAsync(int[] customerIds) => await customers.Table.Where(c => customerIds.Contains(c.Id)).ToListAsync();
		public async Task<IList<Customer>> GetAllCustomersAsync(string email = null) =>
			await customers.Table.Where(c => !c.Deleted && c.Email != null && (email == null || c.Email.Contains(email))).OrderBy(c => c.Id).ToListAsync();
		public Task InsertCustomerAsync(Customer customer) => customers.InsertAsync(customer);
		public Task UpdateCustomerAsync(Customer customer) => customers.UpdateAsync(customer);

		public async Task<Customer> InsertGuestCustomerAsync(int storeId)
		{
			var customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow, RegisteredInStoreId = storeId };
			await InsertCustomerAsync(customer);
			await AddCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);
			return customer;
		}

		private IQueryable<CustomerCustomerRoleMapping> Mappings(Customer c, string role = null) => from m in mappings.Table join r in roles.Table on m.CustomerRoleId equals r.Id
			where m.CustomerId == c.Id && r.Active && (role == null || r.SystemName == role) select m;

		public async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer)
		{
			var q = Mappings(customer);
			return await roles.Table.Where(r => q.Any(m => m.CustomerRoleId == r.Id)).ToListAsync();
		}

		public async Task AddCustomerRoleAsync(Customer customer, string roleSystemName)
		{
			var role = await roles.Table.FirstOrDefaultAsync(r => r.SystemName == roleSystemName);
			if (!await mappings.Table.AnyAsync(m => m.CustomerId == customer.Id && m.CustomerRoleId == role.Id))
				await mappings.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = role.Id });
		}

		public async Task RemoveCustomerRoleAsync(Customer customer, string roleSystemName)
		{
			foreach (var m in await Mappings(customer, roleSystemName).ToListAsync())
				await mappings.DeleteAsync(m);
		}

		private async Task<bool> IsInRoleAsync(Customer c, string role) => c != null && (await GetCustomerRolesAsync(c)).Any(r => r.SystemName == role);
		public Task<bool> IsRegisteredAsync(Customer customer) => IsInRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);
		public Task<bool> IsAdminAsync(Customer customer) => IsInRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
		public Task<string> GetCustomerFullNameAsync(Customer customer) => Task.FromResult($"{customer?.FirstName} {customer?.LastName}".Trim());
	}

	public enum CustomerLoginResults { Successful, CustomerNotExist, WrongPassword, NotActive, Deleted, NotRegistered, LockedOut }

	public interface ICustomerRegistrationService
	{
		Task<CustomerLoginResults> ValidateCustomerAsync(string email, string password);
		Task<IList<string>> RegisterCustomerAsync(Customer customer, string email, string password, string firstName, string lastName);
		Task<IActionResult> SignInCustomerAsync(Customer customer, string returnUrl, bool isPersist = false);
		Task SignOutAsync();
	}

	public class CustomerRegistrationService(ICustomerService customerService, IWorkContext workContext, IHttpContextAccessor httpContextAccessor) : ICustomerRegistrationService
	{
		/// <summary>
		/// Keeps the salt and hash on the customer row, with one fixed PBKDF2 setup. nopCommerce
		/// keeps passwords in a separate CustomerPassword table, and each row has its own password
		/// format.
		/// </summary>
		private static byte[] Hash(string password, string salt) => Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32);

		public static void SetPassword(Customer customer, string password)
		{
			customer.PasswordSalt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
			customer.PasswordHash = Convert.ToBase64String(Hash(password, customer.PasswordSalt));
		}

		/// <summary>
		/// A deleted customer gives CustomerNotExist here, because the email lookup skips deleted
		/// rows. nopCommerce reports Deleted for such a customer. The lockout after 5 failed
		/// attempts for 10 minutes is fixed in this stub, whereas nopCommerce reads the allowed
		/// attempts and the lockout minutes from CustomerSettings.
		/// </summary>
		public async Task<CustomerLoginResults> ValidateCustomerAsync(string email, string password)
		{
			var c = string.IsNullOrWhiteSpace(email) ? null : await customerService.GetCustomerByEmailAsync(email);
			if (c == null) return CustomerLoginResults.CustomerNotExist;
			if (!c.Active) return CustomerLoginResults.NotActive;
			if (!await customerService.IsRegisteredAsync(c)) return CustomerLoginResults.NotRegistered;
			if (c.CannotLoginUntilDateUtc > DateTime.UtcNow) return CustomerLoginResults.LockedOut;
			var ok = c.PasswordHash != null && CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(c.PasswordHash), Hash(password ?? "", c.PasswordSalt));
			if (ok) { c.FailedLoginAttempts = 0; c.CannotLoginUntilDateUtc = null; c.RequireReLogin = false; c.LastLoginDateUtc = DateTime.UtcNow; }
			else if (++c.FailedLoginAttempts >= 5) { c.FailedLoginAttempts = 0; c.CannotLoginUntilDateUtc = DateTime.UtcNow.AddMinutes(10); }
			await customerService.UpdateCustomerAsync(c);
			return ok ? CustomerLoginResults.Successful : CustomerLoginResults.WrongPassword;
		}

		public async Task<IList<string>> RegisterCustomerAsync(Customer customer, string email, string password, string firstName, string lastName)
		{
			var errors = new List<string>();
			email = email?.Trim().ToLower();
			if (string.IsNullOrEmpty(email) || !email.Contains('@')) errors.Add("A valid e-mail is required.");
			// The minimum of 6 characters is fixed here, whereas nopCommerce takes the minimum
			// password length from CustomerSettings.
			if (string.IsNullOrEmpty(password) || password.Length < 6) errors.Add("The password needs at least 6 characters.");
			if (errors.Count == 0 && await customerService.GetCustomerByEmailAsync(email) != null) errors.Add("The e-mail is already registered.");
			if (await customerService.IsRegisteredAsync(customer)) errors.Add("Already registered.");
			if (errors.Count > 0) return errors;
			(customer.Email, customer.Username, customer.FirstName, customer.LastName) = (email, email, firstName, lastName);
			SetPassword(customer, password);
			await customerService.UpdateCustomerAsync(customer);
			await customerService.RemoveCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);
			await customerService.AddCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName);
			return errors;
		}

		public async Task<IActionResult> SignInCustomerAsync(Customer customer, string returnUrl, bool isPersist = false)
		{
			var identity = new ClaimsIdentity([new(ClaimTypes.NameIdentifier, customer.CustomerGuid.ToString()), new(ClaimTypes.Name, customer.Email ?? "")], CookieAuthenticationDefaults.AuthenticationScheme);
			await httpContextAccessor.HttpContext.SignInAsync(new ClaimsPrincipal(identity), new AuthenticationProperties { IsPersistent = isPersist });
			await workContext.SetCurrentCustomerAsync(customer);
			// Any non-empty return URL is followed as given. nopCommerce sends an empty or
			// non-local return URL to the home page route.
			return new RedirectResult(string.IsNullOrEmpty(returnUrl) ? "~/" : returnUrl);
		}

		public async Task SignOutAsync()
		{
			await httpContextAccessor.HttpContext.SignOutAsync();
			await workContext.SetCurrentCustomerAsync(null);
		}
	}
}

namespace Nop.Services.Security
{
	public class PermissionConfig(string name, string systemName, string category, params string[] allowedRoleSystemNames)
	{
		public string Name { get; } = name;
		public string SystemName { get; } = systemName;
		public string Category { get; } = category;
		public IList<string> DefaultCustomerRoles { get; } = allowedRoleSystemNames;
	}

	public interface IPermissionConfigManager
	{
		IList<PermissionConfig> AllConfigs { get; }
	}

	public static partial class StandardPermission
	{
		public static class Customers { public const string CUSTOMERS_CREATE_EDIT_DELETE = "Customers.CustomersCreateEditDelete"; }
		public static class Configuration { public const string MANAGE_PLUGINS = "Configuration.ManagePlugins"; }
		public static class Security { public const string ACCESS_ADMIN_PANEL = "Security.AccessAdminPanel"; }
	}

	public class StandardPermissionConfigManager : IPermissionConfigManager
	{
		public IList<PermissionConfig> AllConfigs =>
		[
			new("Access admin area", StandardPermission.Security.ACCESS_ADMIN_PANEL, "Security", NopCustomerDefaults.AdministratorsRoleName),
			new("Admin area. Customers. Create, edit, delete", StandardPermission.Customers.CUSTOMERS_CREATE_EDIT_DELETE, "Customers", NopCustomerDefaults.AdministratorsRoleName),
			new("Admin area. Plugins. Manage", StandardPermission.Configuration.MANAGE_PLUGINS, "Configuration", NopCustomerDefaults.AdministratorsRoleName),
		];
	}

	public interface IPermissionService
	{
		Task<bool> AuthorizeAsync(string permissionSystemName);
		Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
		Task InstallPermissionsAsync(IPermissionConfigManager configManager);
	}

	public class PermissionService(IRepository<PermissionRecord> permissions, IRepository<PermissionRecordCustomerRoleMapping> mappings,
		IRepository<CustomerRole> roles, Customers.ICustomerService customerService, IWorkContext workContext) : IPermissionService
	{
		public async Task<bool> AuthorizeAsync(string permissionSystemName) => await AuthorizeAsync(permissionSystemName, await workContext.GetCurrentCustomerAsync());

		public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
		{
			if (string.IsNullOrEmpty(permissionSystemName) || customer == null) return false;
			var roleIds = (await customerService.GetCustomerRolesAsync(customer)).Select(r => r.Id).ToArray();
			return await (from m in mappings.Table join p in permissions.Table on m.PermissionRecordId equals p.Id
						  where p.SystemName == permissionSystemName && roleIds.Contains(m.CustomerRoleId) select m).AnyAsync();
		}

		public async Task InstallPermissionsAsync(IPermissionConfigManager configManager)
		{
			foreach (var config in configManager.AllConfigs)
			{
				if (await permissions.Table.AnyAsync(p => p.SystemName == config.SystemName)) continue;
				var record = new PermissionRecord { Name = config.Name, SystemName = config.SystemName, Category = config.Category };
				await permissions.InsertAsync(record);
				foreach (var role in await roles.Table.Where(r => config.DefaultCustomerRoles.Contains(r.SystemName)).ToListAsync())
					await mappings.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionRecordId = record.Id, CustomerRoleId = role.Id });
			}
		}
	}
}
