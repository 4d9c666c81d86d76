/*
 * Stored form of a credential descriptor: the type as an int, the transports as a JSON array of
 * ints, and the creation time in Unix time. TryToPublicKeyCredentialDescriptor turns it back into
 * the WebAuthn.Net descriptor. It returns false rather than passing on any number that is not a
 * defined enum value.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.ComponentModel.DataAnnotations;
using WebAuthn.Net.Models.Protocol;
using WebAuthn.Net.Models.Protocol.Enums;

namespace MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Storage.Models;

public class NopPublicKeyCredentialDescriptor
{
    public NopPublicKeyCredentialDescriptor(
        int type,
        byte[] credentialId,
        string transports,
        long createdAtUnixTime)
    {
        Type = type;
        CredentialId = credentialId;
        Transports = transports;
        CreatedAtUnixTime = createdAtUnixTime;
    }

    public int Type { get; }

    [Required]
    [MaxLength(1024)]
    public byte[] CredentialId { get; }

    [Required]
    public string Transports { get; }

    public long CreatedAtUnixTime { get; }

    public virtual bool TryToPublicKeyCredentialDescriptor(
        [NotNullWhen(true)] out PublicKeyCredentialDescriptor? result)
    {
        result = null;

        // Casting any int to the enum succeeds, so the IsDefined check is what rejects unknown
        // type values.
        var type = (PublicKeyCredentialType)Type;
        if (!Enum.IsDefined(type))
        {
            return false;
        }

        // A null or empty Transports string gives an empty array. So does the JSON text null or
        // [].
        var transports = Array.Empty<AuthenticatorTransport>();
        if (!string.IsNullOrEmpty(Transports))
        {
            // Malformed JSON makes Deserialize throw JsonException instead of returning false.
            var transportInts = JsonSerializer.Deserialize<int[]>(Transports);
            var parsed = transportInts?.Select(x => (AuthenticatorTransport)x).ToArray();

            if (parsed is { Length: > 0 })
            {
                foreach (var transport in parsed)
                {
                    // A single unknown transport number rejects the whole descriptor rather than
                    // being dropped.
                    if (!Enum.IsDefined(transport))
                    {
                        return false;
                    }
                }

                transports = parsed;
            }
        }

        result = new PublicKeyCredentialDescriptor(type, CredentialId, transports);
        return true;
    }
}
