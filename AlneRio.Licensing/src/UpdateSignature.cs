using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace AlneRio.Licensing;

/// <summary>
/// Proof that an installer is the one BelsaRel releases. Only the public half of
/// the key is carried here.
/// </summary>
public static class UpdateSignature
{
    public static readonly byte[] PublicKey = Convert.FromBase64String("mvxH+kZawfRNLIkMYJw7Nam8EIHSlyuPE6nfr4kM+bU=");

    /// <summary>
    /// Whether the installer is the one the manifest describes and signed as the
    /// one this build releases. The length and the checksum come first, both of
    /// them free; what is asked of Ed25519 is asked only of something that is at
    /// least the right shape.
    /// </summary>
    public static bool Verify(byte[] data, UpdateInstaller installer, byte[]? publicKey = null)
    {
        publicKey ??= PublicKey;
        // Cheap checks first: a wrong length, key size, signature size or checksum refuses the
        // data before Ed25519 is asked.
        if (data.Length != installer.Length
            || publicKey.Length != Ed25519.PublicKeySize
            || installer.Signature.Length != Ed25519.SignatureSize
            || !Convert.ToHexString(SHA256.HashData(data)).Equals(installer.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        // A malformed key or signature that throws counts as not verified rather than escaping to
        // the caller.
        try
        {
            return Ed25519.Verify(installer.Signature, 0, publicKey, 0, data, 0, data.Length);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
