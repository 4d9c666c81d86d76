// Stand-in for WebAuthn.Net written from the plug-in's calls: the WebAuthn and COSE enums, with their protocol values.
namespace WebAuthn.Net.Models.Protocol.Enums
{
    /// <summary>Credential type; the only one is "public-key".</summary>
    public enum PublicKeyCredentialType { PublicKey = 0 }

    /// <summary>Authenticator transports ("usb", "nfc", "ble", "smart-card", "hybrid", "internal").</summary>
    public enum AuthenticatorTransport { Usb = 0, Nfc = 1, Ble = 2, SmartCard = 3, Hybrid = 4, Internal = 5 }

    /// <summary>Authenticator attachment ("platform", "cross-platform").</summary>
    public enum AuthenticatorAttachment { Platform = 0, CrossPlatform = 1 }

    public enum ResidentKeyRequirement { Discouraged = 0, Preferred = 1, Required = 2 }

    public enum UserVerificationRequirement { Discouraged = 0, Preferred = 1, Required = 2 }

    public enum AttestationConveyancePreference { None = 0, Indirect = 1, Direct = 2, Enterprise = 3 }
}

namespace WebAuthn.Net.Services.Serialization.Cose.Models.Enums
{
    /// <summary>COSE key types (RFC 9053).</summary>
    public enum CoseKeyType { OKP = 1, EC2 = 2, RSA = 3 }

    /// <summary>COSE signature algorithms (IANA COSE registry).</summary>
    public enum CoseAlgorithm
    {
        RS1 = -65535, RS512 = -259, RS384 = -258, RS256 = -257, PS512 = -39, PS384 = -38, PS256 = -37,
        ES512 = -36, ES384 = -35, EdDSA = -8, ES256 = -7
    }
}

namespace WebAuthn.Net.Services.Serialization.Cose.Models.Enums.EC2
{
    public enum CoseEc2EllipticCurve { P256 = 1, P384 = 2, P521 = 3 }
}

namespace WebAuthn.Net.Services.Serialization.Cose.Models.Enums.OKP
{
    public enum CoseOkpEllipticCurve { Ed25519 = 6 }
}
