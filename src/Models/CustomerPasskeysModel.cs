using Nop.Web.Framework.Models;
using Nop.Web.Models.Common;
using Nop.Web.Models.Customer;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.Passkeys.Models;

/// <summary>
/// Represents a customer passkeys model
/// </summary>
public record CustomerPasskeysModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Gets or sets a Navigation Model
    /// </summary>
    public CustomerNavigationModel NavigationModel { get; set; }

    /// <summary>
    /// Gets or sets a registration info list
    /// </summary>
    public IList<RegistrationInfoModel> RegistrationInfoList { get; set; }

    /// <summary>
    /// Gets or sets a customer email
    /// </summary>
    public string CustomerEmail { get; set; }

    #endregion

    #region Ctor

    public CustomerPasskeysModel()
    {
        RegistrationInfoList = [];
    }

    #endregion

    #region Complex model

    /// <summary>
    /// Represents a customer registration info model
    /// </summary>
    public record RegistrationInfoModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the date this record was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        #endregion
    }

    #endregion
}
