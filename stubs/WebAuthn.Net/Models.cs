// Stand-in for WebAuthn.Net written from the plug-in's calls: models, requests, results, JSON forms and service interfaces.
global using System.Text.Json;
global using System.Text.Json.Nodes;
global using Microsoft.AspNetCore.Http;
global using WebAuthn.Net.Models;
global using WebAuthn.Net.Models.Abstractions;
global using WebAuthn.Net.Models.Protocol;
global using WebAuthn.Net.Models.Protocol.Enums;
global using WebAuthn.Net.Models.Protocol.Json.AuthenticationCeremony.VerifyAssertion;
global using WebAuthn.Net.Models.Protocol.Json.RegistrationCeremony.CreateCredential;
global using WebAuthn.Net.Models.Protocol.RegistrationCeremony.CreateOptions;
global using WebAuthn.Net.Services.AuthenticationCeremony.Models.CreateOptions;
global using WebAuthn.Net.Services.AuthenticationCeremony.Models.VerifyAssertion;
global using WebAuthn.Net.Services.Context;
global using WebAuthn.Net.Services.Providers;
global using WebAuthn.Net.Services.RegistrationCeremony.Models.CreateCredential;
global using WebAuthn.Net.Services.RegistrationCeremony.Models.CreateOptions;
global using WebAuthn.Net.Services.Serialization.Cose.Models.Enums;
global using WebAuthn.Net.Services.Serialization.Cose.Models.Enums.EC2;
global using WebAuthn.Net.Services.Serialization.Cose.Models.Enums.OKP;
global using WebAuthn.Net.Storage.AuthenticationCeremony;
global using WebAuthn.Net.Storage.Credential;
global using WebAuthn.Net.Storage.Credential.Models;
global using WebAuthn.Net.Storage.RegistrationCeremony;

namespace WebAuthn.Net.Models
{
    /// <summary>Outcome of an operation: <see cref="Ok"/> when it succeeded, <see cref="Error"/> says why not otherwise.</summary>
    public class Result<TOk>
    {
        public bool HasError { get; private init; }
        public TOk Ok { get; private init; }
        public string Error { get; private init; }
        public static Result<TOk> Success(TOk ok) => new() { Ok = ok };
        public static Result<TOk> Fail(string error) => new() { HasError = true, Error = error };
    }
}

namespace WebAuthn.Net.Models.Abstractions
{
    /// <summary>The execution context of one WebAuthn operation within an ASP.NET request.</summary>
    public interface IWebAuthnContext : IAsyncDisposable
    {
        HttpContext HttpContext { get; }
        Task CommitAsync(CancellationToken cancellationToken);
    }
}

namespace WebAuthn.Net.Models.Protocol
{
    public record PublicKeyCredentialDescriptor(PublicKeyCredentialType Type, byte[] Id, AuthenticatorTransport[] Transports);
}

namespace WebAuthn.Net.Models.Protocol.RegistrationCeremony.CreateOptions
{
    /// <summary>The user account that the new credential belongs to (Id is the user handle).</summary>
    public record PublicKeyCredentialUserEntity(string Name, byte[] Id, string DisplayName);

    /// <summary>Authenticator requirements of a registration.</summary>
    public class AuthenticatorSelectionCriteria(AuthenticatorAttachment? authenticatorAttachment, ResidentKeyRequirement? residentKey,
        bool? requireResidentKey, UserVerificationRequirement? userVerification)
    {
        public AuthenticatorAttachment? AuthenticatorAttachment => authenticatorAttachment;
        public ResidentKeyRequirement? ResidentKey => residentKey;
        public bool? RequireResidentKey => requireResidentKey;
        public UserVerificationRequirement? UserVerification => userVerification;
    }
}

namespace WebAuthn.Net.Storage.Credential.Models
{
    public record CredentialPublicKeyRsaParametersRecord(byte[] ModulusN, byte[] ExponentE);
    public record CredentialPublicKeyEc2ParametersRecord(CoseEc2EllipticCurve Crv, byte[] X, byte[] Y);
    public record CredentialPublicKeyOkpParametersRecord(CoseOkpEllipticCurve Crv, byte[] X);

    /// <summary>A COSE public key split into its fields; the one of Rsa, Ec2, Okp that Kty names is set.</summary>
    public record CredentialPublicKeyRecord(CoseKeyType Kty, CoseAlgorithm Alg, CredentialPublicKeyRsaParametersRecord Rsa,
        CredentialPublicKeyEc2ParametersRecord Ec2, CredentialPublicKeyOkpParametersRecord Okp);

    /// <summary>A registered credential (WebAuthn "credential record").</summary>
    public record CredentialRecord(PublicKeyCredentialType Type, byte[] Id, CredentialPublicKeyRecord PublicKey, uint SignCount,
        AuthenticatorTransport[] Transports, bool UvInitialized, bool BackupEligible, bool BackupState, byte[] AttestationObject,
        byte[] AttestationClientDataJSON);

    /// <summary>A credential with its user handle and relying party.</summary>
    public record UserCredentialRecord(byte[] UserHandle, string RpId, string Description, CredentialRecord CredentialRecord);
}

namespace WebAuthn.Net.Models.Protocol.Json.RegistrationCeremony.CreateCredential
{
    /// <summary>The browser's registration answer, as credential.toJSON() gives it (binary fields in base64url).</summary>
    public class RegistrationResponseJSON
    {
        public string Id { get; set; }
        public string RawId { get; set; }
        public AuthenticatorAttestationResponseJSON Response { get; set; }
        public string AuthenticatorAttachment { get; set; }
        public Dictionary<string, JsonElement> ClientExtensionResults { get; set; }
        public string Type { get; set; }
    }

    public class AuthenticatorAttestationResponseJSON
    {
        public string ClientDataJSON { get; set; }
        public string AuthenticatorData { get; set; }
        public string[] Transports { get; set; }
        public string PublicKey { get; set; }
        public long? PublicKeyAlgorithm { get; set; }
        public string AttestationObject { get; set; }
    }
}

namespace WebAuthn.Net.Models.Protocol.Json.AuthenticationCeremony.VerifyAssertion
{
    /// <summary>The browser's sign-in answer, as credential.toJSON() gives it (binary fields in base64url).</summary>
    public class AuthenticationResponseJSON
    {
        public string Id { get; set; }
        public string RawId { get; set; }
        public AuthenticatorAssertionResponseJSON Response { get; set; }
        public string AuthenticatorAttachment { get; set; }
        public Dictionary<string, JsonElement> ClientExtensionResults { get; set; }
        public string Type { get; set; }
    }

    public class AuthenticatorAssertionResponseJSON
    {
        public string ClientDataJSON { get; set; }
        public string AuthenticatorData { get; set; }
        public string Signature { get; set; }
        public string UserHandle { get; set; }
    }
}

namespace WebAuthn.Net.Services.RegistrationCeremony.Models.CreateOptions
{
    /// <summary>Which credentials go into excludeCredentials: all the user has (from the credential storage), or none.</summary>
    public record RegistrationCeremonyExcludeCredentials(bool ExcludeAllExistingKeys)
    {
        public static RegistrationCeremonyExcludeCredentials AllExisting() => new(true);
        public static RegistrationCeremonyExcludeCredentials None() => new(false);
    }

    /// <summary>What a registration asks for. Origin null: the request's scheme://host[:port]; the RP ID is the request's host.</summary>
    public class BeginRegistrationCeremonyRequest(string origin, string[] originFallback, string rpDisplayName,
        PublicKeyCredentialUserEntity user, int challengeSize, CoseAlgorithm[] pubKeyCredAlgs, uint? timeout,
        RegistrationCeremonyExcludeCredentials excludeCredentials, AuthenticatorSelectionCriteria authenticatorSelection,
        string[] hints, AttestationConveyancePreference? attestation, string[] attestationFormats, JsonObject extensions)
    {
        public string Origin => origin;
        public string[] OriginFallback => originFallback;
        public string RpDisplayName => rpDisplayName;
        public PublicKeyCredentialUserEntity User => user;
        public int ChallengeSize => challengeSize;
        public CoseAlgorithm[] PubKeyCredAlgs => pubKeyCredAlgs;
        public uint? Timeout => timeout;
        public RegistrationCeremonyExcludeCredentials ExcludeCredentials => excludeCredentials;
        public AuthenticatorSelectionCriteria AuthenticatorSelection => authenticatorSelection;
        public string[] Hints => hints;
        public AttestationConveyancePreference? Attestation => attestation;
        public string[] AttestationFormats => attestationFormats;
        public JsonObject Extensions => extensions;
    }

    /// <summary>Options is the PublicKeyCredentialCreationOptionsJSON object for the browser.</summary>
    public record BeginRegistrationCeremonyResult(JsonObject Options, string RegistrationCeremonyId);
}

namespace WebAuthn.Net.Services.RegistrationCeremony.Models.CreateCredential
{
    /// <summary>The answer to a registration ceremony; Description is kept with the credential.</summary>
    public record CompleteRegistrationCeremonyRequest(string RegistrationCeremonyId, string Description, RegistrationResponseJSON Response);

    public record CompleteRegistrationCeremonyResult(UserCredentialRecord Credential);
}

namespace WebAuthn.Net.Services.AuthenticationCeremony.Models.CreateOptions
{
    /// <summary>Which credentials go into allowCredentials: all of the user the request names (none when it names none), or none.</summary>
    public record AuthenticationCeremonyIncludeCredentials(bool IncludeAllExistingKeys)
    {
        public static AuthenticationCeremonyIncludeCredentials AllExisting() => new(true);
        public static AuthenticationCeremonyIncludeCredentials None() => new(false);
    }

    /// <summary>What a sign-in asks for; applicationIdentity is the user handle of the user to sign in (null: usernameless).</summary>
    public class BeginAuthenticationCeremonyRequest(string origin, string[] originFallback, byte[] applicationIdentity,
        int challengeSize, uint? timeout, AuthenticationCeremonyIncludeCredentials includeCredentials,
        UserVerificationRequirement? userVerification, string[] hints, JsonObject extensions)
    {
        public string Origin => origin;
        public string[] OriginFallback => originFallback;
        public byte[] ApplicationIdentity => applicationIdentity;
        public int ChallengeSize => challengeSize;
        public uint? Timeout => timeout;
        public AuthenticationCeremonyIncludeCredentials IncludeCredentials => includeCredentials;
        public UserVerificationRequirement? UserVerification => userVerification;
        public string[] Hints => hints;
        public JsonObject Extensions => extensions;
    }

    /// <summary>Options is the PublicKeyCredentialRequestOptionsJSON object for the browser.</summary>
    public record BeginAuthenticationCeremonyResult(JsonObject Options, string AuthenticationCeremonyId);
}

namespace WebAuthn.Net.Services.AuthenticationCeremony.Models.VerifyAssertion
{
    public record CompleteAuthenticationCeremonyRequest(string AuthenticationCeremonyId, AuthenticationResponseJSON Response);

    /// <summary>Who signed in (the credential's user handle) and the credential as updated.</summary>
    public record CompleteAuthenticationCeremonyResult(byte[] UserHandle, UserCredentialRecord Credential);
}

namespace WebAuthn.Net.Services.RegistrationCeremony
{
    /// <summary>Registration: options, then verification and saving of the new credential.</summary>
    public interface IRegistrationCeremonyService
    {
        Task<BeginRegistrationCeremonyResult> BeginCeremonyAsync(HttpContext httpContext, BeginRegistrationCeremonyRequest request, CancellationToken cancellationToken);
        Task<Result<CompleteRegistrationCeremonyResult>> CompleteCeremonyAsync(HttpContext httpContext, CompleteRegistrationCeremonyRequest request, CancellationToken cancellationToken);
    }
}

namespace WebAuthn.Net.Services.AuthenticationCeremony
{
    /// <summary>Authentication: options, then verification of the assertion.</summary>
    public interface IAuthenticationCeremonyService
    {
        Task<BeginAuthenticationCeremonyResult> BeginCeremonyAsync(HttpContext httpContext, BeginAuthenticationCeremonyRequest request, CancellationToken cancellationToken);
        Task<Result<CompleteAuthenticationCeremonyResult>> CompleteCeremonyAsync(HttpContext httpContext, CompleteAuthenticationCeremonyRequest request, CancellationToken cancellationToken);
    }
}

namespace WebAuthn.Net.Services.Context
{
    public interface IWebAuthnContextFactory<TContext> where TContext : class, IWebAuthnContext
    {
        Task<TContext> CreateAsync(HttpContext httpContext, CancellationToken cancellationToken);
    }
}

namespace WebAuthn.Net.Services.Providers
{
    public interface ITimeProvider
    {
        DateTimeOffset GetPreciseUtcDateTime();
    }

    public class DefaultTimeProvider : ITimeProvider
    {
        public DateTimeOffset GetPreciseUtcDateTime() => DateTimeOffset.UtcNow;
    }
}

namespace WebAuthn.Net.Storage.Credential
{
    /// <summary>Where credentials are kept; the ceremonies read and write them only through it.</summary>
    public interface ICredentialStorage<TContext> where TContext : class, IWebAuthnContext
    {
        Task<PublicKeyCredentialDescriptor[]> FindDescriptorsAsync(TContext context, string rpId, byte[] userHandle, CancellationToken cancellationToken);
        Task<UserCredentialRecord> FindExistingCredentialForAuthenticationAsync(TContext context, string rpId, byte[] userHandle, byte[] credentialId, CancellationToken cancellationToken);
        Task<bool> SaveIfNotRegisteredForOtherUserAsync(TContext context, UserCredentialRecord credential, CancellationToken cancellationToken);
        Task<bool> UpdateCredentialAsync(TContext context, UserCredentialRecord credential, CancellationToken cancellationToken);
    }
}
