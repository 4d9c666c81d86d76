// Stand-in for nopCommerce: the host's schema migration and first-start data (stores, languages, roles, admin).
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;
using Nop.Services.Customers;
using Nop.Services.Localization;

namespace Nop.Data.Installation
{
	[NopMigration("2020/01/31 11:24:16:2551771", "Nop.Web base schema", MigrationProcessType.Installation)]
	public class HostSchemaMigration : Migration
	{
		private static IEnumerable<Type> Entities => typeof(HostSchemaMigration).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseEntity)) && !t.IsAbstract);

		public override void Up()
		{
			foreach (var t in Entities)
				((CreateTableExpressionBuilder)Create.Table(NameCompatibilityManager.GetTableName(t))).RetrieveTableExpressions(t);
		}

		public override void Down()
		{
			foreach (var t in Entities)
				Delete.Table(NameCompatibilityManager.GetTableName(t));
		}
	}

	public static class InstallationService
	{
		public static async Task InstallAsync(IServiceProvider sp)
		{
			sp.GetRequiredService<MigrationManager>().ApplyUpMigrations(typeof(InstallationService).Assembly);
			var stores = sp.GetRequiredService<IRepository<Store>>();
			// Seeding runs only while the store table is empty, so a database that already has any
			// store keeps its data unchanged.
			if (await stores.Table.AnyAsync()) return;
			await stores.InsertAsync(new Store { Name = "Your store", Url = "http://localhost:5000/", Hosts = "localhost,127.0.0.1", DisplayOrder = 1 });
			await stores.InsertAsync(new Store { Name = "Second store", Url = "http://store2.localhost:5000/", Hosts = "store2.localhost", DisplayOrder = 2 });
			var languages = sp.GetRequiredService<IRepository<Language>>();
			await languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 });
			await languages.InsertAsync(new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 });
			var roles = sp.GetRequiredService<IRepository<CustomerRole>>();
			foreach (var name in new[] { NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.RegisteredRoleName, NopCustomerDefaults.GuestsRoleName })
				await roles.InsertAsync(new CustomerRole { Name = name, SystemName = name, Active = true });
			// The administrator's e-mail and password are fixed here, whereas nopCommerce's
			// installer takes them from its install page.
			var admin = new Customer { CustomerGuid = Guid.NewGuid(), Email = "admin@example.com", Username = "admin@example.com", FirstName = "John", LastName = "Smith", Active = true, CreatedOnUtc = DateTime.UtcNow, RegisteredInStoreId = 1 };
			CustomerRegistrationService.SetPassword(admin, "admin123");
			var customerService = sp.GetRequiredService<ICustomerService>();
			await customerService.InsertCustomerAsync(admin);
			await customerService.AddCustomerRoleAsync(admin, NopCustomerDefaults.AdministratorsRoleName);
			await customerService.AddCustomerRoleAsync(admin, NopCustomerDefaults.RegisteredRoleName);
			var localization = sp.GetRequiredService<ILocalizationService>();
			// Only these few resource strings are seeded; nopCommerce itself installs a full
			// language pack.
			string[][] resources =
			[
				["Account.Login", "Log in", "Anmelden"], ["Account.Logout", "Log out", "Abmelden"], ["Account.Register", "Register", "Registrieren"],
				["Account.MyAccount", "My account", "Mein Konto"], ["Account.CustomerInfo", "Customer info", "Kundendaten"],
				["Account.Fields.Email", "E-mail", "E-Mail"], ["Account.Fields.Password", "Password", "Passwort"],
				["Account.Fields.FirstName", "First name", "Vorname"], ["Account.Fields.LastName", "Last name", "Nachname"],
				["HomePage.Welcome", "Welcome to our store", "Willkommen in unserem Shop"], ["Admin.Common.All", "All", "Alle"],
			];
			for (var lang = 1; lang <= 2; lang++)
				await localization.AddOrUpdateLocaleResourceAsync(resources.ToDictionary(r => r[0], r => r[lang]), lang);
		}
	}
}
