/*
 * Builds and checks licence keys. Issue serialises a payload to JSON and signs it with Ed25519. It
 * frames the result as a two-byte big-endian length, the body and the 64-byte signature, then
 * writes that as Base32 in dash-separated groups after the prefix. TryRead undoes these steps in
 * reverse order. It returns Malformed for any layout or parse failure, and BadSignature when no
 * supplied public key verifies the body. The signature is checked before the JSON is parsed, so a
 * body that fails verification is never deserialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Jalnovo.Licensing;

public enum LicenceKeyProblem
{
    None,
    Malformed, // looks like nothing
    BadSignature // well-formed, but no trusted key signed it
}

public static class LicenceKeys
{
    public const string Prefix = "JALNOVO-";
    private const int SignatureLength = 64; // ed25519 signature length

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public static string Issue(LicencePayload payload, byte[] privateKey)
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, Json));
        // The length is stored in two bytes below, so it must not exceed 65535.
        if (body.Length > ushort.MaxValue) throw new ArgumentException("The licence is too long."); // there is nothing like a payload so large

        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(body, 0, body.Length);
        var signature = signer.GenerateSignature();

        var bytes = new List<byte>
            {
                (byte)(body.Length >> 8),
                (byte)body.Length
            };
        bytes.AddRange(body); bytes.AddRange(signature);

        var text = Group(Base32.Encode(bytes.ToArray()));
        return Prefix + text;
    }

    public static LicenceKeyProblem TryRead(string key, IEnumerable<byte[]> publicKeys, out LicencePayload payload)
    {
        // Every failure path leaves payload null.
        payload = null!;

        // Upper-casing lets lower-case keys match the upper-case prefix and alphabet, and
        // whitespace anywhere in the key is removed.
        var text = new string((key ?? "").Trim().ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            return LicenceKeyProblem.Malformed;

        var bytes = Base32.Decode(text[Prefix.Length..].Replace("-", ""));
        if (bytes is null)
            return LicenceKeyProblem.Malformed; // sloppy characters in the text

        if (bytes.Length < 2 + SignatureLength)
            return LicenceKeyProblem.Malformed; // far too short


        // Big-endian: bytes 0x01 0x2C give 300, so the key must decode to exactly 2 + 300 + 64 =
        // 366 bytes.
        var bodyLength = (bytes[0] << 8) | bytes[1];
        if (bytes.Length != 2 + bodyLength + SignatureLength)
            return LicenceKeyProblem.Malformed; // the lengths do not match up

        var body = bytes.AsSpan(2, bodyLength).ToArray();
        var signature = bytes.AsSpan(2 + bodyLength, SignatureLength).ToArray();

        // Any stops at the first key that verifies; an empty key list gives BadSignature.
        var signed = publicKeys.Any(publicKey =>
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(body, 0, body.Length);
            return verifier.VerifySignature(signature);
        });
        if (!signed)
            return LicenceKeyProblem.BadSignature;

        try
        {
            payload = JsonSerializer.Deserialize<LicencePayload>(body, Json)!;
        }
        catch (JsonException)
        {
            return LicenceKeyProblem.Malformed; // signed but not json as expected
        }

        // A JSON body of null deserialises to null, which counts as Malformed.
        return payload is null ? LicenceKeyProblem.Malformed : LicenceKeyProblem.None;
    }

    public static (byte[] privateKey, byte[] publicKey) NewKeyPair()
    {
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        // Both are the raw encoded key forms that Issue and TryRead read from offset 0.
        return (key.GetEncoded(), key.GeneratePublicKey().GetEncoded());
    }

    /// <summary>
    /// Business names entered twice need not to be spelled identically. Case and spacing are ignored.
    /// </summary>
    public static bool SameBusiness(string a, string b) => Squash(a) == Squash(b);

    private static string Squash(string s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    // five-character groups
    private static string Group(string text) =>
        string.Join("-", Enumerable.Range(0, (text.Length + 4) / 5)
            .Select(i => text.Substring(i * 5, Math.Min(5, text.Length - i * 5))));
}
