// Stand-in for WebAuthn.Net written from the plug-in's calls: the registration and authentication ceremonies, checks handed to Fido2.
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WebAuthn.Net.Services.Serialization.Cose;
using WebAuthn.Net.Storage;
using F = Fido2NetLib;
using FO = Fido2NetLib.Objects;

namespace WebAuthn.Net.Services.Serialization.Cose
{
    /// <summary>Splits a COSE_Key into a <see cref="CredentialPublicKeyRecord"/> and builds it back.</summary>
    public static class CoseKeySerializer
    {
        /// <summary>The key's fields; null when its type, algorithm or curve is not one the enums know.</summary>
        public static CredentialPublicKeyRecord Split(byte[] coseKey)
        {
            var reader = new CborReader(coseKey, CborConformanceMode.Lax);
            reader.ReadStartMap();
            int kty = 0, alg = 0, crv = 0;
            byte[] n = null, x = null, y = null;
            while (reader.PeekState() != CborReaderState.EndMap)
            {
                switch (reader.ReadInt64())
                {
                    case 1: kty = reader.ReadInt32(); break;
                    case 3: alg = reader.ReadInt32(); break;
                    case -1 when reader.PeekState() == CborReaderState.ByteString: n = reader.ReadByteString(); break;
                    case -1: crv = reader.ReadInt32(); break;
                    case -2: x = reader.ReadByteString(); break;
                    case -3: y = reader.ReadByteString(); break;
                    default: reader.SkipValue(); break;
                }
            }
            var a = (CoseAlgorithm)alg;
            return !Enum.IsDefined(a) ? null : (CoseKeyType)kty switch
            {
                CoseKeyType.EC2 when Enum.IsDefined((CoseEc2EllipticCurve)crv) && x != null && y != null => new(CoseKeyType.EC2, a, null, new((CoseEc2EllipticCurve)crv, x, y), null),
                CoseKeyType.RSA when n != null && x != null => new(CoseKeyType.RSA, a, new(n, x), null, null),
                CoseKeyType.OKP when Enum.IsDefined((CoseOkpEllipticCurve)crv) && x != null => new(CoseKeyType.OKP, a, null, null, new((CoseOkpEllipticCurve)crv, x)),
                _ => null
            };
        }

        /// <summary>The COSE_Key (CTAP2 canonical CBOR) of the stored fields.</summary>
        public static byte[] Join(CredentialPublicKeyRecord key)
        {
            var writer = new CborWriter(CborConformanceMode.Ctap2Canonical);
            void Int(int k, int v) { writer.WriteInt32(k); writer.WriteInt32(v); }
            void Bytes(int k, byte[] v) { writer.WriteInt32(k); writer.WriteByteString(v); }
            writer.WriteStartMap(key.Kty == CoseKeyType.EC2 ? 5 : 4);
            Int(1, (int)key.Kty);
            Int(3, (int)key.Alg);
            if (key.Kty == CoseKeyType.EC2) { Int(-1, (int)key.Ec2.Crv); Bytes(-2, key.Ec2.X); Bytes(-3, key.Ec2.Y); }
            else if (key.Kty == CoseKeyType.RSA) { Bytes(-1, key.Rsa.ModulusN); Bytes(-2, key.Rsa.ExponentE); }
            else { Int(-1, (int)key.Okp.Crv); Bytes(-2, key.Okp.X); }
            writer.WriteEndMap();
            return writer.Encode();
        }
    }

    /// <summary>Protocol helpers of both ceremonies.</summary>
    internal static partial class Wire
    {
        public static string B64(byte[] data) => Base64Url.EncodeToString(data);
        public static byte[] Bytes(string text) => string.IsNullOrEmpty(text) ? null : Base64Url.DecodeFromChars(text);
        public static Exception Refuse(string why) => new InvalidOperationException(why);

        /// <summary>WebAuthn's string of an enum value: Required → "required", CrossPlatform → "cross-platform".</summary>
        public static string Name(Enum value) => value == null ? null : Words().Replace(value.ToString(), "-$1").ToLowerInvariant();
        [GeneratedRegex("(?<!^)([A-Z])")] private static partial Regex Words();
        public static TF Fido<TF>(Enum value) where TF : struct, Enum => Enum.Parse<TF>(value.ToString());
        public static AuthenticatorTransport[] Transports(string[] names) => Enum.GetValues<AuthenticatorTransport>().Where(t => names?.Contains(Name(t)) == true).ToArray();

        /// <summary>A JSON object without the members whose value is null.</summary>
        public static JsonObject Obj(params (string Key, JsonNode Value)[] members)
        {
            var o = new JsonObject();
            foreach (var (k, v) in members.Where(m => m.Value != null)) o[k] = v;
            return o;
        }
        public static JsonArray Arr(IEnumerable<JsonNode> items) => items == null ? null : new(items.ToArray());
        public static JsonObject Json(PublicKeyCredentialDescriptor d) =>
            Obj(("type", "public-key"), ("id", B64(d.Id)), ("transports", Arr(d.Transports?.Select(t => (JsonNode)Name(t)))));

        /// <summary>Fills the parameters every ceremony has: RP ID = the request's host, origin = its scheme://host[:port] unless named.</summary>
        public static T Begin<T>(T p, HttpContext http, string origin, string[] fallback, int challengeSize, uint timeout, ITimeProvider time) where T : CeremonyParameters
        {
            p.RpId = http.Request.Host.Host.ToLowerInvariant();
            p.Origins = new[] { origin ?? $"{http.Request.Scheme}://{http.Request.Host.Value}".ToLowerInvariant() }.Concat(fallback ?? []).ToArray();
            // A requested challenge size below 16 bytes is raised to 16 here rather than refused.
            p.Challenge = RandomNumberGenerator.GetBytes(Math.Max(challengeSize, 16));
            p.ExpiresAt = time.GetPreciseUtcDateTime().AddMilliseconds(timeout);
            return p;
        }

        /// <summary>
        /// Passing null as the metadata service means Fido2 checks attestation statements without
        /// looking up authenticator metadata. Each call builds a new Fido2 instance from the saved
        /// ceremony's RP ID and origins.
        /// </summary>
        public static F.Fido2 Fido2(CeremonyParameters p, string rpName) =>
            new(new F.Fido2Configuration { RPID = p.RpId, RPName = rpName ?? p.RpId, Origins = new HashSet<string>(p.Origins) }, null);
        public static FO.UserVerificationRequirement FidoUv(CeremonyParameters p) => Fido<FO.UserVerificationRequirement>(p.UserVerification ?? UserVerificationRequirement.Preferred);
        public static FO.PublicKeyCredentialType? Type(string type) => type == "public-key" ? FO.PublicKeyCredentialType.PublicKey : FO.PublicKeyCredentialType.Invalid;
    }
}

namespace WebAuthn.Net.Services.RegistrationCeremony.Implementation
{
    /// <summary>Registration (WebAuthn §7.1): client data, RP ID hash, flags and attestation verified by Fido2; saved through the credential storage.</summary>
    public class DefaultRegistrationCeremonyService<TContext>(IWebAuthnContextFactory<TContext> contextFactory,
        IRegistrationCeremonyStorage<TContext> ceremonies, ICredentialStorage<TContext> credentials, ITimeProvider time)
        : IRegistrationCeremonyService where TContext : class, IWebAuthnContext
    {
        public async Task<BeginRegistrationCeremonyResult> BeginCeremonyAsync(HttpContext httpContext, BeginRegistrationCeremonyRequest request, CancellationToken cancellationToken)
        {
            await using TContext context = await contextFactory.CreateAsync(httpContext, cancellationToken);
            var sel = request.AuthenticatorSelection;
            uint timeout = request.Timeout ?? 300000;
            var p = Wire.Begin(new RegistrationCeremonyParameters
            {
                RpName = request.RpDisplayName, UserHandle = request.User.Id, UserName = request.User.Name, UserDisplayName = request.User.DisplayName,
                PubKeyCredAlgs = request.PubKeyCredAlgs ?? [CoseAlgorithm.ES256, CoseAlgorithm.RS256], Attestation = request.Attestation,
                UserVerification = sel?.UserVerification
            }, httpContext, request.Origin, request.OriginFallback, request.ChallengeSize, timeout, time);
            // Only the all-existing-keys choice yields descriptors here; any other choice gives an
            // empty exclude list, although WebAuthn.Net also accepts a list of keys given by hand.
            var exclude = request.ExcludeCredentials?.ExcludeAllExistingKeys == true
                ? await credentials.FindDescriptorsAsync(context, p.RpId, p.UserHandle, cancellationToken) : [];
            string id = await ceremonies.SaveAsync(context, p, cancellationToken);
            await context.CommitAsync(cancellationToken);
            return new(Wire.Obj(
                ("rp", Wire.Obj(("id", p.RpId), ("name", p.RpName ?? p.RpId))),
                ("user", Wire.Obj(("id", Wire.B64(p.UserHandle)), ("name", p.UserName), ("displayName", p.UserDisplayName))),
                ("challenge", Wire.B64(p.Challenge)),
                ("pubKeyCredParams", Wire.Arr(p.PubKeyCredAlgs.Select(a => Wire.Obj(("type", "public-key"), ("alg", (int)a))))),
                ("timeout", timeout),
                ("excludeCredentials", Wire.Arr(exclude.Select(Wire.Json))),
                ("authenticatorSelection", sel == null ? null : Wire.Obj(("authenticatorAttachment", Wire.Name(sel.AuthenticatorAttachment)),
                    ("residentKey", Wire.Name(sel.ResidentKey)), ("requireResidentKey", sel.RequireResidentKey), ("userVerification", Wire.Name(sel.UserVerification)))),
                ("hints", Wire.Arr(request.Hints?.Select(h => (JsonNode)h))),
                ("attestation", Wire.Name(request.Attestation)),
                ("attestationFormats", Wire.Arr(request.AttestationFormats?.Select(f => (JsonNode)f))),
                ("extensions", request.Extensions?.DeepClone())), id);
        }

        public async Task<Result<CompleteRegistrationCeremonyResult>> CompleteCeremonyAsync(HttpContext httpContext, CompleteRegistrationCeremonyRequest request, CancellationToken cancellationToken)
        {
            await using TContext context = await contextFactory.CreateAsync(httpContext, cancellationToken);
            UserCredentialRecord record;
            try
            {
                var p = await ceremonies.FindAsync(context, request.RegistrationCeremonyId, cancellationToken) ?? throw Wire.Refuse("No such registration ceremony, or it has ended.");
                await ceremonies.RemoveAsync(context, request.RegistrationCeremonyId, cancellationToken);
                var response = request.Response?.Response ?? throw Wire.Refuse("No response.");
                var transports = Wire.Transports(response.Transports);
                // The browser's client extension outputs are replaced by an empty object, so Fido2
                // never sees them.
                var raw = new F.AuthenticatorAttestationRawResponse
                {
                    Id = request.Response.Id, RawId = Wire.Bytes(request.Response.RawId), Type = Wire.Type(request.Response.Type), ClientExtensionResults = new(),
                    Response = new()
                    {
                        AttestationObject = Wire.Bytes(response.AttestationObject), ClientDataJson = Wire.Bytes(response.ClientDataJSON),
                        Transports = transports.Select(t => Wire.Fido<FO.AuthenticatorTransport>(t)).ToArray()
                    }
                };
                var authData = F.AuthenticatorAttestationResponse.Parse(raw).AttestationObject.AuthData; // UP and UV flags: checked by Fido2
                // Fido2's uniqueness callback is fixed to true, so Fido2 never refuses a
                // credential ID as already taken. Duplicates are caught only when
                // SaveIfNotRegisteredForOtherUserAsync returns false.
                var credential = await Wire.Fido2(p, p.RpName).MakeNewCredentialAsync(new F.MakeNewCredentialParams
                {
                    AttestationResponse = raw, IsCredentialIdUniqueToUserCallback = (_, _) => Task.FromResult(true),
                    OriginalOptions = new F.CredentialCreateOptions
                    {
                        Rp = new(p.RpId, p.RpName, null), User = new F.Fido2User { Id = p.UserHandle, Name = p.UserName, DisplayName = p.UserDisplayName },
                        Challenge = p.Challenge, AuthenticatorSelection = new F.AuthenticatorSelection { UserVerification = Wire.FidoUv(p) },
                        PubKeyCredParams = p.PubKeyCredAlgs.Select(a => new F.PubKeyCredParam((FO.COSE.Algorithm)(int)a, FO.PublicKeyCredentialType.PublicKey)).ToArray(),
                        Attestation = Wire.Fido<FO.AttestationConveyancePreference>(p.Attestation ?? AttestationConveyancePreference.None)
                    }
                }, cancellationToken);
                var key = CoseKeySerializer.Split(credential.PublicKey) ?? throw Wire.Refuse("Unsupported public key.");
                record = new(p.UserHandle, p.RpId, request.Description, new(PublicKeyCredentialType.PublicKey, credential.Id, key, credential.SignCount,
                    transports, authData.UserVerified, credential.IsBackupEligible, credential.IsBackedUp, credential.AttestationObject, credential.AttestationClientDataJson));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Result<CompleteRegistrationCeremonyResult>.Fail(e.Message);
            }
            if (!await credentials.SaveIfNotRegisteredForOtherUserAsync(context, record, cancellationToken))
                return Result<CompleteRegistrationCeremonyResult>.Fail("The credential is already registered.");
            await context.CommitAsync(cancellationToken);
            return Result<CompleteRegistrationCeremonyResult>.Success(new(record));
        }
    }
}

namespace WebAuthn.Net.Services.AuthenticationCeremony.Implementation
{
    /// <summary>Authentication (WebAuthn §7.2): client data, RP ID hash, flags, signature and counter verified by Fido2 against the stored key.</summary>
    public class DefaultAuthenticationCeremonyService<TContext>(IWebAuthnContextFactory<TContext> contextFactory,
        IAuthenticationCeremonyStorage<TContext> ceremonies, ICredentialStorage<TContext> credentials, ITimeProvider time)
        : IAuthenticationCeremonyService where TContext : class, IWebAuthnContext
    {
        public async Task<BeginAuthenticationCeremonyResult> BeginCeremonyAsync(HttpContext httpContext, BeginAuthenticationCeremonyRequest request, CancellationToken cancellationToken)
        {
            await using TContext context = await contextFactory.CreateAsync(httpContext, cancellationToken);
            uint timeout = request.Timeout ?? 300000;
            var p = Wire.Begin(new AuthenticationCeremonyParameters { UserHandle = request.ApplicationIdentity, UserVerification = request.UserVerification },
                httpContext, request.Origin, request.OriginFallback, request.ChallengeSize, timeout, time);
            var allow = request.IncludeCredentials?.IncludeAllExistingKeys == true && p.UserHandle != null
                ? await credentials.FindDescriptorsAsync(context, p.RpId, p.UserHandle, cancellationToken) : [];
            p.AllowCredentialIds = allow.Select(d => d.Id).ToArray();
            string id = await ceremonies.SaveAsync(context, p, cancellationToken);
            await context.CommitAsync(cancellationToken);
            return new(Wire.Obj(("challenge", Wire.B64(p.Challenge)), ("timeout", timeout), ("rpId", p.RpId), ("allowCredentials", Wire.Arr(allow.Select(Wire.Json))),
                ("userVerification", Wire.Name(request.UserVerification)), ("hints", Wire.Arr(request.Hints?.Select(h => (JsonNode)h))),
                ("extensions", request.Extensions?.DeepClone())), id);
        }

        public async Task<Result<CompleteAuthenticationCeremonyResult>> CompleteCeremonyAsync(HttpContext httpContext, CompleteAuthenticationCeremonyRequest request, CancellationToken cancellationToken)
        {
            await using TContext context = await contextFactory.CreateAsync(httpContext, cancellationToken);
            UserCredentialRecord updated;
            try
            {
                var p = await ceremonies.FindAsync(context, request.AuthenticationCeremonyId, cancellationToken) ?? throw Wire.Refuse("No such authentication ceremony, or it has ended.");
                await ceremonies.RemoveAsync(context, request.AuthenticationCeremonyId, cancellationToken);
                var response = request.Response?.Response ?? throw Wire.Refuse("No response.");
                byte[] credentialId = Wire.Bytes(request.Response.RawId) ?? throw Wire.Refuse("No credential id.");
                // When the authenticator sends no user handle, the handle saved with the ceremony
                // is used. When neither exists, the call fails.
                byte[] userHandle = Wire.Bytes(response.UserHandle) ?? p.UserHandle ?? throw Wire.Refuse("No user handle.");
                if (p.UserHandle != null && !p.UserHandle.AsSpan().SequenceEqual(userHandle)) throw Wire.Refuse("The credential belongs to another user.");
                if (p.AllowCredentialIds.Length > 0 && !p.AllowCredentialIds.Any(c => c.AsSpan().SequenceEqual(credentialId))) throw Wire.Refuse("The credential was not allowed.");
                var stored = await credentials.FindExistingCredentialForAuthenticationAsync(context, p.RpId, userHandle, credentialId, cancellationToken)
                    ?? throw Wire.Refuse("Unknown credential.");
                var old = stored.CredentialRecord;
                var raw = new F.AuthenticatorAssertionRawResponse
                {
                    Id = request.Response.Id, RawId = credentialId, Type = Wire.Type(request.Response.Type), ClientExtensionResults = new(),
                    Response = new()
                    {
                        AuthenticatorData = Wire.Bytes(response.AuthenticatorData), Signature = Wire.Bytes(response.Signature),
                        ClientDataJson = Wire.Bytes(response.ClientDataJSON), UserHandle = Wire.Bytes(response.UserHandle)
                    }
                };
                var authData = FO.AuthenticatorData.Parse(raw.Response.AuthenticatorData); // UP and UV flags: checked by Fido2
                // With no RP name given, Fido2's configuration uses the RP ID as the name.
                var verified = await Wire.Fido2(p, null).MakeAssertionAsync(new F.MakeAssertionParams
                {
                    AssertionResponse = raw, StoredPublicKey = CoseKeySerializer.Join(old.PublicKey), StoredSignatureCounter = old.SignCount,
                    OriginalOptions = new F.AssertionOptions
                    {
                        Challenge = p.Challenge, RpId = p.RpId, UserVerification = Wire.FidoUv(p),
                        AllowCredentials = p.AllowCredentialIds.Select(c => new FO.PublicKeyCredentialDescriptor(c)).ToArray()
                    },
                    IsUserHandleOwnerOfCredentialIdCallback = (x, _) => Task.FromResult(x.UserHandle.AsSpan().SequenceEqual(stored.UserHandle) && x.CredentialId.AsSpan().SequenceEqual(old.Id))
                }, cancellationToken);
                // WebAuthn §7.2 step 22: a counter that is in use must grow (Fido2 lets a 0 through after a non-zero one).
                if ((verified.SignCount != 0 || old.SignCount != 0) && verified.SignCount <= old.SignCount) throw Wire.Refuse("The signature counter did not grow.");
                // UvInitialized is never cleared once set. BackupState follows the latest
                // assertion.
                updated = stored with { CredentialRecord = old with { SignCount = verified.SignCount, UvInitialized = old.UvInitialized || authData.UserVerified, BackupState = verified.IsBackedUp } };
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                return Result<CompleteAuthenticationCeremonyResult>.Fail(e.Message);
            }
            if (!await credentials.UpdateCredentialAsync(context, updated, cancellationToken))
                return Result<CompleteAuthenticationCeremonyResult>.Fail("The credential could not be updated.");
            await context.CommitAsync(cancellationToken);
            return Result<CompleteAuthenticationCeremonyResult>.Success(new(updated.UserHandle, updated));
        }
    }
}
