using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.Passkeys.Models;

/// <summary>
/// Represents a model of the message that asks the customer to try passkeys
/// </summary>
public record SolicitationMessageModel : BaseNopModel
{
    /// <summary>
    /// Gets or sets the solicitation message
    /// </summary>
    public string SolicitationMessage { get; set; }
}
