using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.Passkeys.Areas.Admin.Models
{
    /// <summary>
    /// Represents a customer credential search model
    /// </summary>
    public record PasskeysCredentialSearchModel : BaseSearchModel
    {
        #region Ctor

        public PasskeysCredentialSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the search start date
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.List.SearchStartDate")]
        [UIHint("DateNullable")]
        public DateTime? SearchStartDate { get; set; }

        /// <summary>
        /// Gets or sets the search end date
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.List.SearchEndDate")]
        [UIHint("DateNullable")]
        public DateTime? SearchEndDate { get; set; }

        /// <summary>
        /// Gets or sets the search store identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.Passkeys.Customer.List.SearchStore")]
        public int SearchStoreId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide stores list
        /// </summary>
        public bool HideStoresList { get; set; }

        /// <summary>
        /// Gets or sets the available stores
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        #endregion
    }
}
