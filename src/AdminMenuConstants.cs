namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Represents the admin menu constants
/// </summary>
public static class AdminMenuConstants
{
    /// <summary>
    /// Gets the system name (and title) of the company menu node
    /// </summary>
    public const string ZENDATRA_Menu_SysName = "ZENDATRA";

    /// <summary>
    /// Gets the URL of the passkeys list
    /// </summary>
    public const string ZENDATRA_PasskeysCredential_List_Url = "/Admin/PasskeysAdmin/List";

    /// <summary>
    /// Gets the URL of the configuration page
    /// </summary>
    public const string ZENDATRA_PasskeysConfig_Url = "/Admin/PasskeysSettings/Configure";
}
