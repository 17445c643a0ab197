using MeetingHelper.Core;
using Xunit;

namespace MeetingHelper.Tests;

public class CommerceRequestPolicyTests
{
    [Fact]
    public void OnlyTheExactCurrentTermsVersionCounts()
    {
        // Only an exact, case-sensitive match of the current version counts. Other versions,
        // changed case and a trailing space are all rejected.
        Assert.True(CommerceRequestPolicy.MaySendAuthenticatedRequest(CommerceRequestPolicy.TermsVersion));
        Assert.False(CommerceRequestPolicy.HasCurrentAcceptance(null));
        Assert.False(CommerceRequestPolicy.HasCurrentAcceptance("2026-05-04.1"));
        Assert.False(CommerceRequestPolicy.HasCurrentAcceptance(CommerceRequestPolicy.TermsVersion.ToUpperInvariant()));
        Assert.False(CommerceRequestPolicy.HasCurrentAcceptance(CommerceRequestPolicy.TermsVersion + " "));
    }

    [Fact]
    public void SafeServiceMessageHidesBlankLongAndSecretBearingText()
    {
        var failure = CommerceRequestPolicy.SafeServiceMessage(null);
        Assert.Equal(failure, CommerceRequestPolicy.SafeServiceMessage("   "));
        // A message of 241 characters already counts as too long and is replaced by the generic
        // failure message.
        Assert.Equal(failure, CommerceRequestPolicy.SafeServiceMessage(new string('a', 241)));
        // Secrets match regardless of case. The lowercase secret still removes the uppercase text,
        // and the rest of the message is still shown.
        var unsafeText = CommerceRequestPolicy.SafeServiceMessage("Key ABC-123 is invalid", "abc-123");
        Assert.NotEqual(failure, unsafeText);
        Assert.DoesNotContain("ABC-123", unsafeText);
        // An empty secret is ignored, so it does not blank every message.
        Assert.Equal("License expired.", CommerceRequestPolicy.SafeServiceMessage("License expired.", "", "KEY-1"));
    }

    /// <summary>
    /// Trusted means https, the exact store host with no port and no user info, and a checkout
    /// path. The bare domain and look-alike hosts fail.
    /// </summary>
    [Theory]
    [InlineData("https://store.lemonsqueezy.com/checkout/buy/1", true)]
    [InlineData("https://lemonsqueezy.com/checkout/buy/1", false)]
    [InlineData("https://store.xlemonsqueezy.com/checkout/buy/1", false)]
    [InlineData("https://store.lemonsqueezy.com.evil.example/checkout/buy/1", false)]
    [InlineData("http://store.lemonsqueezy.com/checkout/buy/1", false)]
    [InlineData("https://store.lemonsqueezy.com:8443/checkout/buy/1", false)]
    [InlineData("https://user@store.lemonsqueezy.com/checkout/buy/1", false)]
    [InlineData("https://store.lemonsqueezy.com/account", false)]
    [InlineData("not a url", false)]
    public void OnlyHttpsCheckoutPathsOnTheProviderSubdomainsAreTrusted(string url, bool trusted)
        => Assert.Equal(trusted, CommerceRequestPolicy.IsTrustedCheckoutUrl(url));
}

public class WindowsTrialDeviceIdentityTests
{
    private const string Guid = "3F2504E0-4F89-11D3-9A0C-0305E82C3301";

    [Fact]
    public void MachineGuidIsCanonicalizedOrRejected()
    {
        Assert.Equal(Guid.ToLowerInvariant(), WindowsTrialDeviceIdentity.CanonicalizeMachineGuid("  " + Guid + " "));
        // Only the bare dashed form is accepted, after trimming and lowercasing. Braces, non-GUID
        // text, empty text and the nil GUID all give null.
        Assert.Null(WindowsTrialDeviceIdentity.CanonicalizeMachineGuid("00000000-0000-0000-0000-000000000000"));
        Assert.Null(WindowsTrialDeviceIdentity.CanonicalizeMachineGuid("{" + Guid + "}"));
        Assert.Null(WindowsTrialDeviceIdentity.CanonicalizeMachineGuid("not-a-guid"));
        Assert.Null(WindowsTrialDeviceIdentity.CanonicalizeMachineGuid(""));
        Assert.Null(WindowsTrialDeviceIdentity.HashMachineGuid("not-a-guid"));
    }

    [Fact]
    public void HashIgnoresLetterCaseAndIsLowercaseHex()
    {
        var hash = WindowsTrialDeviceIdentity.HashMachineGuid(Guid);
        Assert.Equal(hash, WindowsTrialDeviceIdentity.HashMachineGuid(Guid.ToLowerInvariant()));
        // The digest is always 64 lowercase hex digits, which is 32 bytes.
        Assert.Matches("^[0-9a-f]{64}$", hash);
    }

    [Fact]
    public void RequestFieldsDependOnActionAndDigest()
    {
        var digest = WindowsTrialDeviceIdentity.HashMachineGuid(Guid);
        foreach (var action in new[] { "trial", "validate" })
        {
            Assert.True(WindowsTrialDeviceIdentity.TryCreateRequestFields(action, digest, out var fields));
            Assert.Equal(digest, fields["trial_device"]);
            Assert.Equal(WindowsTrialDeviceIdentity.PolicyVersion, fields["trial_policy_version"]);
        }

        // A trial needs the digest in its exact lowercase form. An uppercase copy is refused.
        Assert.False(WindowsTrialDeviceIdentity.TryCreateRequestFields("trial", digest.ToUpperInvariant(), out _));
        // Validate never fails. A malformed digest just leaves out the device fields, and other
        // actions get none at all.
        Assert.True(WindowsTrialDeviceIdentity.TryCreateRequestFields("validate", "short", out var validateFields));
        Assert.Empty(validateFields);
        Assert.True(WindowsTrialDeviceIdentity.TryCreateRequestFields("voucher", digest, out var otherFields));
        Assert.Empty(otherFields);
    }
}
