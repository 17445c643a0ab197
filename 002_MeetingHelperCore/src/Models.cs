/*
 * Holds a backup record and static licensing rules: authenticated requests need acceptance of the
 * exact current terms version, request metadata carries fixed version strings, service messages
 * are screened for secrets, and checkout URLs are validated.
 */
namespace MeetingHelper.Core;
public sealed record BackupInfo(string Id,string BackupPath,DateTimeOffset CreatedUtc,bool HasData);
public static class CommerceRequestPolicy
{
 public const string ClientVersion="2.5.11"; public const string TermsVersion="2026-10-14-commercial-1";
 /// <summary>
 /// Ordinal comparison, so null or a version that differs only in letter case does not count as
 /// accepted.
 /// </summary>
 public static bool HasCurrentAcceptance(string? acceptedVersion)=>string.Equals(acceptedVersion,TermsVersion,StringComparison.Ordinal);
 public static bool MaySendAuthenticatedRequest(string? acceptedVersion)=>HasCurrentAcceptance(acceptedVersion);
 public static IReadOnlyDictionary<string,object> Metadata(bool analyticsOptIn,string deviceName,string platform)=>new Dictionary<string,object>{["client_version"]=ClientVersion,["terms_version"]=TermsVersion,["analytics_opt_in"]=analyticsOptIn,["device_name"]=string.IsNullOrWhiteSpace(deviceName)?"This Windows PC":deviceName,["platform"]=platform};
 /// <summary>
 /// Blank text or text over 240 characters gets generic wording, and a message containing any
 /// non-empty secret, in any letter case, is replaced entirely.
 /// </summary>
 public static string SafeServiceMessage(string? candidate,params string[] secrets)
 {if(string.IsNullOrWhiteSpace(candidate)||candidate.Length>240)return "The licensing service could not complete this request. Check your connection and try again.";foreach(var s in secrets)if(!string.IsNullOrEmpty(s)&&candidate.Contains(s,StringComparison.OrdinalIgnoreCase))return "The licensing service returned an unsafe response. No credentials were displayed.";return candidate;}
 /// <summary>
 /// Relative or unparsable strings fail, and a bare host without a leading subdomain does not match
 /// the suffix check.
 /// </summary>
 public static bool IsTrustedCheckoutUrl(string value)
 {if(!Uri.TryCreate(value,UriKind.Absolute,out var u))return false;return u.Scheme==Uri.UriSchemeHttps&&u.UserInfo.Length==0&&u.Port==443&&u.Host.EndsWith(".lemonsqueezy.com",StringComparison.OrdinalIgnoreCase)&&u.AbsolutePath.StartsWith("/checkout/",StringComparison.Ordinal);}
}
