/*
 * Defines the plugin's permission and admin-menu system names and gives the host three permission
 * configurations, each granted to the Administrators role. AllConfigs builds a new list on every
 * read. The third entry takes its system name from MelveVo.CMS.Passkeys.StandardPermission instead
 * of from a constant declared here.
 */
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Represents the plugin's permissions, granted to administrators
/// </summary>
public class ZENDATRAPermissionProvider : IPermissionConfigManager
{
    public const string ManagePasskeysCredentials = "MelveVo.Passkeys.ManageCredentials";
    public const string ConfigurePasskeys = "MelveVo.Passkeys.Configure";

    public const string ZENDATRAPasskeysMenuSystemName = "ZENDATRA.Passkeys";
    public const string ZENDATRAPasskeysCredentialListMenuSystemName = "ZENDATRA.Passkeys.CredentialList";
    public const string ZENDATRAPasskeysConfigMenuSystemName = "ZENDATRA.Passkeys.Configuration";

    /// <summary>
    /// Gets all permission configurations
    /// </summary>
    public IList<PermissionConfig> AllConfigs => new List<PermissionConfig>
    {
        new("Passkeys. Manage credentials", ManagePasskeysCredentials, "Customers", "Administrators"),
        new("Passkeys. Configure", ConfigurePasskeys, "Configuration", "Administrators"),
        new("Passkeys. Manage customers' passkeys", MelveVo.CMS.Passkeys.StandardPermission.Customer.MANAGE_BLOCKED_USERS, "Customers", "Administrators")
    };
}
