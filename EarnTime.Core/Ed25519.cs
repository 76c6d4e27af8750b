/*
 * Checks Ed25519 signatures with NSec over raw public key bytes, and turns any import or
 * verification failure into false so callers only get a yes or no.
 */
using NSec.Cryptography;

namespace EarnTime.Core;

/// <summary>
/// Ed25519 verification. The JWK "x" member of the public key arrives
/// base64url-encoded - use <see cref="FromJwkX"/>.
/// </summary>
public static class Ed25519
{
    private static readonly SignatureAlgorithm Algorithm = SignatureAlgorithm.Ed25519;

    public static bool Verify(byte[] data, byte[] signature, byte[] publicKeyBytes)
    {
        try
        {
            var key = PublicKey.Import(Algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
            return Algorithm.Verify(key, data, signature);
        }
        catch
        {
            return false;
        }
    }

    public static byte[] FromJwkX(string base64UrlX) => GrantVerifier.Base64UrlDecode(base64UrlX);
}
