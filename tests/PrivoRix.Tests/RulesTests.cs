/*
 * Checks pure helpers: PKCE values, login-link parsing, SafeText cleaning and truncation, and
 * DeviceFingerprint placeholder detection and hashing.
 */
using System.Security.Cryptography;
using System.Text;
using PrivoRix.Admin;

namespace PrivoRix.Tests;

public class RulesTests
{
    [Fact]
    public void Pkce_challenge_is_the_sha256_of_the_verifier_and_only_its_state_matches()
    {
        var pkce = Pkce.Create();
        // The expected challenge is the base64url form of SHA-256 over the ASCII verifier with
        // padding removed: 32 hash bytes give 44 base64 characters, or 43 after trimming one '='.
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(pkce.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.Equal(43, pkce.Verifier.Length);
        Assert.Equal(expected, pkce.Challenge);
        Assert.True(pkce.Matches(pkce.State));
        // A new Create must bring a state that does not match, and null never matches.
        Assert.False(pkce.Matches(Pkce.Create().State));
        Assert.False(pkce.Matches(null));
    }

    [Fact]
    public void A_login_link_gives_its_code_and_state_within_their_shapes()
    {
        var state = new string('s', 32);
        // The repeated code parameter checks that the first value, twenty c's, wins over "other".
        var good = $"zaldatec-agent://login?code={new string('c', 20)}&state={state}&code=other";

        Assert.True(LoginLink.LooksLikeLogin(good));
        Assert.False(LoginLink.LooksLikeLogin("zaldatec-agent://shield?code=x"));
        Assert.Equal(new string('c', 20), LoginLink.CodeOf(good));
        Assert.Equal(state, LoginLink.StateOf(good));
        // A five-letter code is refused, and so is a 31-character state with an escaped suffix.
        Assert.Null(LoginLink.CodeOf($"zaldatec-agent://login?code=short&state={state}"));
        Assert.Null(LoginLink.StateOf($"zaldatec-agent://login?state={new string('s', 31)}%2F"));
    }

    /// <summary>
    /// Tab and newline fold into one space and the ends are trimmed, while zero-width space U+200B,
    /// bell U+0007 and private-use U+E000 are removed.
    /// </summary>
    [Theory]
    [InlineData("  a\tb \n c  ", "a b c")]
    [InlineData("a\u200Bb\u0007c\uE000", "abc")]
    [InlineData("", "")]
    public void SafeText_collapses_spaces_and_drops_invisible_characters(string text, string expected) =>
        Assert.Equal(expected, SafeText.Clean(text));

    [Fact]
    public void SafeText_cuts_at_the_limit_without_splitting_a_pair()
    {
        Assert.Equal("abc", SafeText.Clean("abcdef", 3));
        // "ab" plus the emoji is four UTF-16 units. Cutting at three would leave half a surrogate
        // pair, so the whole emoji is dropped.
        Assert.Equal("ab", SafeText.Clean("ab\U0001F600", 3));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("To be filled by O.E.M.")]
    [InlineData("Default string")]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    [InlineData("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF")]
    public void Firmware_placeholders_are_not_identifiers(string? serial) =>
        Assert.True(DeviceFingerprint.IsPlaceholder(serial));

    [Fact]
    public void A_hash_is_stable_for_a_kind_and_value_and_differs_between_kinds()
    {
        Assert.False(DeviceFingerprint.IsPlaceholder("PF2ABC12"));
        // Surrounding spaces are ignored, the kind changes the hash, and the result is 64
        // lowercase hex characters without the raw serial.
        Assert.Equal(DeviceFingerprint.Hash("disk", "PF2ABC12"), DeviceFingerprint.Hash("disk", " PF2ABC12 "));
        Assert.NotEqual(DeviceFingerprint.Hash("disk", "PF2ABC12"), DeviceFingerprint.Hash("bios", "PF2ABC12"));
        Assert.DoesNotContain("PF2ABC12", DeviceFingerprint.Hash("disk", "PF2ABC12"), StringComparison.OrdinalIgnoreCase);
        Assert.Matches("^[0-9a-f]{64}$", DeviceFingerprint.Hash("disk", "PF2ABC12"));
    }
}
