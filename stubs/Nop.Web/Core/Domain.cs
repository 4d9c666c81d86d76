// Stand-in for nopCommerce: the host's entities and settings classes (Nop.Core.Domain.*).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers
{
	public class Customer : BaseEntity
	{
		public Guid CustomerGuid { get; set; }
		public string Username { get; set; }
		public string Email { get; set; }
		public string FirstName { get; set; }
		public string LastName { get; set; }
		/// <summary>
		/// In this stub the hash and salt sit on the customer. nopCommerce keeps passwords in
		/// separate CustomerPassword records.
		/// </summary>
		public string PasswordHash { get; set; }
		public string PasswordSalt { get; set; }
		public bool Active { get; set; }
		/// <summary>
		/// Here Deleted is a plain flag, because this stub's Customer does not implement
		/// ISoftDeletedEntity. nopCommerce's Customer does implement it.
		/// </summary>
		public bool Deleted { get; set; }
		public DateTime? CannotLoginUntilDateUtc { get; set; }
		public int FailedLoginAttempts { get; set; }
		public bool RequireReLogin { get; set; }
		public DateTime? LastLoginDateUtc { get; set; }
		public DateTime CreatedOnUtc { get; set; }
		public int RegisteredInStoreId { get; set; }
	}

	public class CustomerRole : BaseEntity
	{
		public string Name { get; set; }
		public string SystemName { get; set; }
		public bool Active { get; set; }
	}

	public class CustomerCustomerRoleMapping : BaseEntity
	{
		public int CustomerId { get; set; }
		public int CustomerRoleId { get; set; }
	}

	public static class NopCustomerDefaults
	{
		public const string AdministratorsRoleName = "Administrators";
		public const string RegisteredRoleName = "Registered";
		public const string GuestsRoleName = "Guests";
	}
}

namespace Nop.Core.Domain.Stores
{
	public class Store : BaseEntity
	{
		public string Name { get; set; }
		public string Url { get; set; }
		public string Hosts { get; set; }
		public int DisplayOrder { get; set; }
	}
}

namespace Nop.Core.Domain.Localization
{
	public class Language : BaseEntity
	{
		public string Name { get; set; }
		public string LanguageCulture { get; set; }
		public string UniqueSeoCode { get; set; }
		public bool Published { get; set; }
		public int DisplayOrder { get; set; }
	}

	public class LocaleStringResource : BaseEntity
	{
		public int LanguageId { get; set; }
		public string ResourceName { get; set; }
		public string ResourceValue { get; set; }
	}

	public class LocalizedProperty : BaseEntity
	{
		public int EntityId { get; set; }
		public int LanguageId { get; set; }
		public string LocaleKeyGroup { get; set; }
		public string LocaleKey { get; set; }
		public string LocaleValue { get; set; }
	}
}

namespace Nop.Core.Domain.Configuration
{
	public class Setting : BaseEntity
	{
		public string Name { get; set; }
		public string Value { get; set; }
		public int StoreId { get; set; }
	}
}

namespace Nop.Core.Domain.Security
{
	public class PermissionRecord : BaseEntity
	{
		public string Name { get; set; }
		public string SystemName { get; set; }
		public string Category { get; set; }
	}

	public class PermissionRecordCustomerRoleMapping : BaseEntity
	{
		public int PermissionRecordId { get; set; }
		public int CustomerRoleId { get; set; }
	}
}

namespace Nop.Core.Domain.Logging
{
	public class Log : BaseEntity
	{
		public int LogLevelId { get; set; }
		public string ShortMessage { get; set; }
		public string FullMessage { get; set; }
		public string PageUrl { get; set; }
		public int? CustomerId { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}
}

namespace Nop.Core.Domain.Cms
{
	public class WidgetSettings : ISettings
	{
		public List<string> ActiveWidgetSystemNames { get; set; } = new();
	}
}

namespace Nop.Core.Domain.Common
{
	public class DateTimeSettings : ISettings
	{
		public string DefaultStoreTimeZoneId { get; set; }
	}
}
