/*
 * Signs and verifies an update by its version and SHA-256 hex digest. Both sides build the same
 * bytes through Message, so the signature covers a fixed three-line text.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Jalnovo.Licensing;

/// <summary>
/// Signatures over an update's version number and hash.
/// </summary>
public static class UpdateSignatures
{
    /// <summary>
    /// Trimming and lower-casing the hash means "ABC1 " and "abc1" give the same message, so a
    /// digest in either hex case verifies alike.
    /// </summary>
    public static byte[] Message(string version, string sha256Hex) =>
        Encoding.UTF8.GetBytes("jalnovo-update\n" + version.Trim() + "\n" + sha256Hex.Trim().ToLowerInvariant());

    public static string Sign(byte[] privateKey, string version, string sha256Hex)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        var message = Message(version, sha256Hex);
        signer.BlockUpdate(message, 0, message.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    public static bool Verify(byte[] publicKey, string version, string sha256Hex, string signature)
    {
        // Empty, non-Base64 or wrongly sized input returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(signature))
            return false;

        byte[] sig;
        try { sig = Convert.FromBase64String(signature); } catch (FormatException) { return false; }

        // The lengths are checked before any key parameters are built from the input.
        if (sig.Length != 64 || publicKey.Length != 32) // ed25519 signatures are 64 bytes; keys 32
            return false;

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        var message = Message(version, sha256Hex);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(sig);
    }
}
