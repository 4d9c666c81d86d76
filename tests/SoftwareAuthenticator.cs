/*
 * Builds WebAuthn registration and assertion answers by hand: clientDataJSON, authenticator data,
 * a COSE public key with a none attestation, and ES256 signatures from one P-256 key per instance.
 * Create must run before Get, because Create records the user handle that Get returns. Get raises
 * the sign count on every call.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Passkeys.Tests;

/// <summary>
/// A software passkey (ES256) for the tests: answers the options JSON that the store sends with the JSON
/// that the browser's credential.toJSON() gives
/// </summary>
public sealed class SoftwareAuthenticator(string origin = "http://localhost")
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// A random 16-byte id, fixed for the instance and sent as both id and rawId.
    /// </summary>
    public byte[] CredentialId { get; } = RandomNumberGenerator.GetBytes(16);
    public byte[] UserHandle { get; set; }
    public uint SignCount { get; set; }

    public static string B64(byte[] bytes) => Base64Url.EncodeToString(bytes);

    /// <summary>
    /// navigator.credentials.create(), ignoring the excluded credentials
    /// </summary>
    public string Create(string optionsJson)
    {
        var options = JsonNode.Parse(optionsJson);
        UserHandle = Base64Url.DecodeFromChars((string)options["user"]["id"]);
        var point = _key.ExportParameters(false).Q;
        var cose = new CborWriter(CborConformanceMode.Ctap2Canonical);
        cose.WriteStartMap(5);
        // Writes the COSE key map: key type EC2, algorithm ES256 and curve P-256, followed by the
        // public key's X and Y coordinates.
        cose.WriteInt32(1); cose.WriteInt32(2); cose.WriteInt32(3); cose.WriteInt32(-7); cose.WriteInt32(-1); cose.WriteInt32(1);
        cose.WriteInt32(-2); cose.WriteByteString(point.X); cose.WriteInt32(-3); cose.WriteByteString(point.Y);
        cose.WriteEndMap();
        // Authenticator data with the attested-credential flag set, followed by a zero AAGUID, the
        // id length as two big-endian bytes, the id and the key. The length encoding holds because
        // the id is shorter than 256 bytes.
        byte[] authData = [.. AuthData((string)options["rp"]["id"], 0x40), .. new byte[16], 0, (byte)CredentialId.Length, .. CredentialId, .. cose.Encode()];
        var attestation = new CborWriter(CborConformanceMode.Ctap2Canonical);
        attestation.WriteStartMap(3);
        attestation.WriteTextString("fmt"); attestation.WriteTextString("none");
        attestation.WriteTextString("attStmt"); attestation.WriteStartMap(0); attestation.WriteEndMap();
        attestation.WriteTextString("authData"); attestation.WriteByteString(authData);
        attestation.WriteEndMap();
        return Credential(new JsonObject
        {
            ["clientDataJSON"] = B64(ClientData("webauthn.create", options)), ["attestationObject"] = B64(attestation.Encode()), ["transports"] = new JsonArray("internal")
        });
    }

    /// <summary>
    /// navigator.credentials.get()
    /// </summary>
    public string Get(string optionsJson)
    {
        var options = JsonNode.Parse(optionsJson);
        SignCount++;
        var clientData = ClientData("webauthn.get", options);
        var authData = AuthData((string)options["rpId"], 0);
        // Signs the authenticator data followed by the SHA-256 of the client data, as a DER
        // sequence.
        var signature = _key.SignData([.. authData, .. SHA256.HashData(clientData)], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Credential(new JsonObject
        {
            ["clientDataJSON"] = B64(clientData), ["authenticatorData"] = B64(authData), ["signature"] = B64(signature), ["userHandle"] = B64(UserHandle)
        });
    }

    private string Credential(JsonObject response) => new JsonObject
    {
        ["id"] = B64(CredentialId), ["rawId"] = B64(CredentialId), ["type"] = "public-key",
        ["authenticatorAttachment"] = "platform", ["clientExtensionResults"] = new JsonObject(), ["response"] = response
    }.ToJsonString();

    /// <summary>
    /// The challenge is copied from the options unchanged, and origin is the host given to the
    /// constructor.
    /// </summary>
    private byte[] ClientData(string type, JsonNode options) =>
        JsonSerializer.SerializeToUtf8Bytes(new { type, challenge = (string)options["challenge"], origin, crossOrigin = false });

    private byte[] AuthData(string rpId, byte flags)
    {
        var counter = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(counter, SignCount);
        // Returns the rpId hash, then the flags with user present and user verified added, then
        // the counter as four big-endian bytes.
        return [.. SHA256.HashData(Encoding.UTF8.GetBytes(rpId)), (byte)(flags | 0x05), .. counter];
    }
}
