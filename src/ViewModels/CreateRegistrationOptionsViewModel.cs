/*
 * Builds the WebAuthn.Net request that starts a passkey registration for a customer. It requires a
 * discoverable (resident) credential with user verification, derives the user handle from the
 * customer id, and offers ES256 before RS256.
 */
using WebAuthn.Net.Models.Protocol.Enums;
using WebAuthn.Net.Models.Protocol.RegistrationCeremony.CreateOptions;
using WebAuthn.Net.Services.RegistrationCeremony.Models.CreateOptions;
using WebAuthn.Net.Services.Serialization.Cose.Models.Enums;

namespace MelveVo.Plugin.Misc.Passkeys.ViewModels;

public class CreateRegistrationOptionsViewModel
{
    public BeginRegistrationCeremonyRequest ToBeginCeremonyRequest(int customerId, string username, string rpDisplayName)
    {
        AuthenticatorSelectionCriteria authenticatorSelection = new(
            authenticatorAttachment: null,
            residentKey: ResidentKeyRequirement.Required,
            requireResidentKey: true,
            userVerification: UserVerificationRequirement.Required);

        // GetBytes gives 4 bytes in the machine's byte order, so on little-endian hardware
        // customerId 1 becomes 01 00 00 00. Decoding the handle back to an id must use the same
        // order.
        byte[] userHandle = BitConverter.GetBytes(customerId);
        PublicKeyCredentialUserEntity user = new(username, userHandle, username);

        // The timeout of 300000 ms is five minutes. AllExisting asks the authenticator not to
        // create a credential it already holds for this user.
        return new BeginRegistrationCeremonyRequest(
            origin: null,
            originFallback: null,
            rpDisplayName: rpDisplayName,
            user: user,
            challengeSize: 32,
            pubKeyCredAlgs: [CoseAlgorithm.ES256, CoseAlgorithm.RS256],
            timeout: 300000,
            excludeCredentials: RegistrationCeremonyExcludeCredentials.AllExisting(),
            authenticatorSelection: authenticatorSelection,
            hints: null,
            attestation: AttestationConveyancePreference.None,
            attestationFormats: null,
            extensions: null);
    }
}
