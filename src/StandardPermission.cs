namespace MelveVo.CMS.Passkeys;

/// <summary>
/// Represents the plugin's standard permissions
/// </summary>
public static class StandardPermission
{
    /// <summary>
    /// Customer permissions
    /// </summary>
    public static class Customer
    {
        /// <summary>
        /// Gets the permission to manage the customers' passkeys
        /// </summary>
        public const string MANAGE_BLOCKED_USERS = "MelveVo.Passkeys.ManageBlockedUsers";
    }
}
