/*
 * A flat persistence entity for one stored passkey (WebAuthn) credential, scoped by store and
 * customer. The public key is kept as separate columns grouped by key family: EC2, RSA and OKP.
 * Those groups are nullable, so a row can leave the other families empty. Signature counter,
 * backup flags, attestation data and timestamps sit alongside the key.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.Passkeys.Domain
{
    /// <summary>
    /// Represents a stored passkeys credential
    /// </summary>
    public class PasskeysCredentialRecord : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid GuidId { get; set; }

        public string RpId { get; set; }
        /// <summary>
        /// The raw credential identifier bytes, kept together with RpId for the relying party the
        /// credential was registered with.
        /// </summary>
        public byte[] CredentialId { get; set; }

        // WebAuthnCredential — top-level
        public int Type { get; set; }
        public int Kty { get; set; }
        public int Alg { get; set; }

        // EC2
        public int? Ec2Crv { get; set; }
        public byte[]? Ec2X { get; set; }
        public byte[]? Ec2Y { get; set; }

        // RSA
        public byte[]? RsaModulusN { get; set; }
        public byte[]? RsaExponentE { get; set; }

        // OKP
        public int? OkpCrv { get; set; }
        public byte[]? OkpX { get; set; }

        // CredentialAssertion core
        public long SignCount { get; set; }
        public string? Transports { get; set; }
        public bool UvInitialized { get; set; }
        public bool BackupEligible { get; set; }
        public bool BackupState { get; set; }
        public byte[]? AttestationObject { get; set; }
        public byte[]? AttestationClientDataJson { get; set; }
        /// <summary>
        /// Creation and update times held as long Unix time values. They are independent of the
        /// CreatedOnUtc DateTime below, so both representations have to be set.
        /// </summary>
        public long CreatedAtUnixTime { get; set; }
        public long UpdatedAtUnixTime { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
