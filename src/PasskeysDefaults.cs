namespace MelveVo.Plugin.Misc.Passkeys;

public static class PasskeysDefaults
{
    /// <summary>
    /// Gets the plugin folder name (under ~/Plugins/)
    /// </summary>
    public const string PROVIDER_SYSTEM_NAME = "Misc.Passkeys";

    public static string RegistrationCeremony => "Register";

    public static string RegistrationCeremonyCustomerId => "RegisterCustomerId";

    public static string AuthenticationCeremony => "Authenticate";
}
