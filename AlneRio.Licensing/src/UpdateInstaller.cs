namespace AlneRio.Licensing;

/// <summary>
/// The installer as the manifest describes it: where it lies, its length, its SHA-256 in hex and
/// the Ed25519 signature over its bytes. The download is kept only when all of these match.
/// </summary>
public sealed record UpdateInstaller(Uri File, long Length, string Sha256, byte[] Signature);
