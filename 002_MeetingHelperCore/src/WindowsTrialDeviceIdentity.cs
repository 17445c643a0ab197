/*
 * Turns a machine GUID into a namespaced SHA-256 hex digest, then adds that digest and the policy
 * version as request fields for trial and validate actions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MeetingHelper.Core;

public static class WindowsTrialDeviceIdentity
{
    public const string PolicyVersion = "2026-10-25-device-trial-1";
    public const string HashNamespace = "com.galrovan.1132fixer.windows.trial-device.v1:";
    public static string CanonicalizeMachineGuid(string? value)
    {
        // Only the hyphenated 36-character form is accepted after trimming, so case and spacing
        // differences give the same text; blank, malformed or all-zero input gives null.
        if (string.IsNullOrWhiteSpace(value) || !System.Guid.TryParseExact(value.Trim(), "D", out var parsed) || parsed == System.Guid.Empty) return null;
        return parsed.ToString("D").ToLowerInvariant();
    }
    public static string HashMachineGuid(string value)
    {
        var canonical = CanonicalizeMachineGuid(value);
        if (canonical is null) return null;
        // The result is 64 lowercase hex characters, the shape the field check accepts.
        return System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HashNamespace + canonical))).ToLowerInvariant();
    }
    public static bool TryCreateRequestFields(string action, string trialDeviceDigest, out IReadOnlyDictionary<string, object> fields)
    {
        fields = new Dictionary<string, object>();
        if (action != "trial" && action != "validate") return true;
        // A missing or malformed digest fails only for trial; validate still succeeds with empty
        // fields.
        if (trialDeviceDigest is null || trialDeviceDigest.Length != 64 || trialDeviceDigest.Any(static character => !((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f')))) return action != "trial";
        fields = new Dictionary<string, object> { ["trial_policy_version"] = PolicyVersion, ["trial_device"] = trialDeviceDigest };
        return true;
    }
}
