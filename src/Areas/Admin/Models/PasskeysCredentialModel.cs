using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models
{
    /// <summary>
    /// Represents a customer credential model
    /// </summary>
    public record PasskeysCredentialModel : BaseNopEntityModel
    {
        /// <summary>
        /// Gets or sets the customer store identifier
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Gets or sets the customer identifier
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Gets or sets the customer store
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.Fields.Store")]
        public string Store { get; set; }

        /// <summary>
        /// Gets or sets the customer email
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.Fields.CustomerEmail")]
        public string CustomerEmail { get; set; }

        /// <summary>
        /// Gets or sets the customer full name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.Fields.CustomerFullName")]
        public string CustomerFullName { get; set; }

        /// <summary>
        /// Gets or sets the customer credential entity created date
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.Fields.CreatedOn")]
        public DateTime CreatedOn { get; set; }
    }
}
