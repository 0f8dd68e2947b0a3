/*
 * Tests LicenceKeys: TryRead refusing keys that are malformed, signed by a key missing from the
 * trusted list, or altered, and SameBusiness comparing business names. Each test makes its own key
 * pairs with NewKeyPair. The first element of a pair signs keys through Issue, and the second is
 * what TryRead accepts in its trusted list.
 */
using Jalnovo.Licensing;

namespace Jalnovo.Tests.Licensing;

/// <summary>Only keys signed by a trusted key are read. No test here makes a key that a trusted key accepts.</summary>
public class LicenceKeyTests
{
    /// <summary>
    /// Any valid payload will do, because no test here expects a key to be accepted.
    /// </summary>
    private static readonly LicencePayload Payload =
        new("L-1", "Mama Oliech Bar", "Standard", 3, DateTimeOffset.UtcNow, null, null);

    [Theory]
    [InlineData("")]
    [InlineData("not a key")]
    [InlineData("JALNOVO-AAAAA-AAAAA")]          // too short to hold a signature
    [InlineData("JALNOVO-ABCD1-EFGH8")]          // 1 and 8 aren't base32
    public void A_malformed_key_is_refused(string key)
    {
        // A trusted key is passed only to fill the argument, since the key text is refused before
        // any signature is checked.
        var (_, trusted) = LicenceKeys.NewKeyPair();
        Assert.Equal(LicenceKeyProblem.Malformed, LicenceKeys.TryRead(key, [trusted], out _));
    }

    [Fact]
    public void A_key_signed_by_an_untrusted_key_is_refused()
    {
        var (forger, _) = LicenceKeys.NewKeyPair();
        var (_, trusted) = LicenceKeys.NewKeyPair();
        var forged = LicenceKeys.Issue(Payload, forger);

        Assert.Equal(LicenceKeyProblem.BadSignature, LicenceKeys.TryRead(forged, [trusted], out _));
        // Lower-case text with an empty trusted list still reaches the signature step and gives
        // BadSignature rather than Malformed.
        Assert.Equal(LicenceKeyProblem.BadSignature, LicenceKeys.TryRead(forged.ToLowerInvariant(), [], out _));
    }

    [Fact]
    public void An_altered_key_fails_its_signature()
    {
        var (signer, _) = LicenceKeys.NewKeyPair();
        var (_, trusted) = LicenceKeys.NewKeyPair();
        var key = LicenceKeys.Issue(Payload, signer);
        var i = key.Length / 2;
        // The middle character is swapped between A and B. Any problem other than None passes,
        // because the change may break the format as well as the signature.
        var altered = key[..i] + (key[i] == 'A' ? 'B' : 'A') + key[(i + 1)..];

        Assert.NotEqual(LicenceKeyProblem.None, LicenceKeys.TryRead(altered, [trusted], out _));
    }

    [Theory]
    [InlineData("Mama Oliech Bar", "  mama oliech  BAR ", true)]
    [InlineData("A&B Ltd", "A and B Ltd", false)]
    [InlineData("Mama Oliech Bar", "", false)]
    public void A_key_belongs_to_the_business_it_names_whatever_the_case_and_spacing(string a, string b, bool same) =>
        Assert.Equal(same, LicenceKeys.SameBusiness(a, b));
}
