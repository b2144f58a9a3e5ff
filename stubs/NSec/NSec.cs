// Stand-in for NSec.Cryptography (only served for net5.0+ with native libsodium): the members that
// LauncherUpdateService and ReleaseManifestVerifier call, verifying Ed25519 with BouncyCastle.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace NSec.Cryptography;

public enum KeyBlobFormat { RawPublicKey }

public sealed class PublicKey
{
    internal Ed25519PublicKeyParameters Parameters { get; }
    private PublicKey(Ed25519PublicKeyParameters parameters) => Parameters = parameters;

    public static PublicKey Import(SignatureAlgorithm algorithm, ReadOnlySpan<byte> blob, KeyBlobFormat format)
    {
        // A raw Ed25519 public key is exactly 32 bytes; anything else is not a key.
        if (algorithm != SignatureAlgorithm.Ed25519 || format != KeyBlobFormat.RawPublicKey || blob.Length != 32)
            throw new FormatException("Invalid Ed25519 raw public key.");
        return new PublicKey(new Ed25519PublicKeyParameters(blob.ToArray(), 0));
    }
}

public sealed class SignatureAlgorithm
{
    public static SignatureAlgorithm Ed25519 { get; } = new();
    private SignatureAlgorithm() { }

    public bool Verify(PublicKey publicKey, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        if (signature.Length != 64) return false;
        var signer = new Ed25519Signer();
        signer.Init(false, publicKey.Parameters);
        var bytes = data.ToArray();
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return signer.VerifySignature(signature.ToArray());
    }
}
