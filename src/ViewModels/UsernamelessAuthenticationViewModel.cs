/*
 * Builds the request that starts a usernameless passkey sign-in, with a 32-byte challenge and
 * required user verification.
 */
using WebAuthn.Net.Models.Protocol.Enums;
using WebAuthn.Net.Services.AuthenticationCeremony.Models.CreateOptions;

namespace MelveVo.Plugin.Misc.Passkeys.ViewModels;

public class UsernamelessAuthenticationViewModel
{
    public BeginAuthenticationCeremonyRequest ToBeginCeremonyRequest()
    {
        // The timeout of 120000 ms gives the user two minutes to complete the sign-in.
        return new BeginAuthenticationCeremonyRequest(
            origin: null,
            originFallback: null,
            applicationIdentity: null,
            challengeSize: 32,
            timeout: 120000,
            includeCredentials: AuthenticationCeremonyIncludeCredentials.AllExisting(),
            userVerification: UserVerificationRequirement.Required,
            hints: null,
            extensions: null);
    }
}
