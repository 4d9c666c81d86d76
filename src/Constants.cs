namespace MelveVo.Plugin.Misc.Passkeys;

/// <summary>
/// Represents the plugin's view path constants
/// </summary>
public static class Constants
{
    /// <summary>
    /// Gets the folder of the plugin's admin views
    /// </summary>
    public const string PASSKEYS_VIEW = $"~/Plugins/{PasskeysDefaults.PROVIDER_SYSTEM_NAME}/Areas/Admin/Views/";

    /// <summary>
    /// Gets the extension of the razor views
    /// </summary>
    public const string RAZOR_EXTENSION = ".cshtml";
}
