namespace MelveVo.Plugin.Misc.Passkeys;

public static class PasskeysDefaults
{
    public static string RegistrationCeremony => "Register";

    public static string RegistrationCeremonyCustomerId => "RegisterCustomerId";

    public static string AuthenticationCeremony => "Authenticate";
}
