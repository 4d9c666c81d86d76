namespace MelveVo.Plugin.Misc.Passkeys.Services;

/// <summary>
/// Lightweight user identity returned from the authentication ceremony.
/// </summary>
public class ApplicationUser(byte[] userHandle, string userName)
{
    public byte[] UserHandle { get; } = userHandle;

    public string UserName { get; } = userName;
}
