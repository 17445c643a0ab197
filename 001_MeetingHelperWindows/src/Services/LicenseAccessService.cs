using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeetingHelper.Core;
using Microsoft.Win32;

namespace MeetingHelper.Windows.Services;

/// <summary>
/// Speaks to the licensing service (POST v1/&lt;action&gt; with a JSON body) and keeps this PC's
/// side of it: the installation id, the terms acceptance, the privacy choices and the protected
/// licence key. No request is sent before the current terms are accepted, nor when the service's
/// address is not configured; failures come back as failed results, not exceptions.
/// </summary>
public sealed class LicenseAccessService : ILaunchAccessGate
{
    private const string Platform = "windows";
    private readonly HttpClient _http;
    private readonly string _statePath;
    private readonly string _keyPath;
    private readonly LocalState _state;

    public LicenseAccessService(HttpClient http, string stateFolder)
    {
        _http = http;
        Directory.CreateDirectory(stateFolder);
        _statePath = Path.Combine(stateFolder, "state.json");
        _keyPath = Path.Combine(stateFolder, "license.key");
        // A missing file, or a file holding JSON null, gives default state. Text that is not valid
        // JSON throws from this constructor.
        _state = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<LocalState>(File.ReadAllText(_statePath)) ?? new LocalState()
            : new LocalState();
        // The id is created once, as 32 hex digits with no dashes, and saved at once so it stays
        // the same across runs.
        if (string.IsNullOrEmpty(_state.InstallationId))
        {
            _state.InstallationId = Guid.NewGuid().ToString("N");
            SaveState();
        }
    }

    public bool AnalyticsOptIn => _state.AnalyticsOptIn;
    public string DeviceName => _state.DeviceName;
    public bool HasCurrentTermsAcceptance => CommerceRequestPolicy.HasCurrentAcceptance(_state.AcceptedTermsVersion);
    /// <summary>
    /// All three are needed: the opt-in, acceptance of the exact current terms version, and a
    /// consent the service has confirmed since the last change of choice.
    /// </summary>
    public bool CanSendAnalyticsEvents => _state.AnalyticsOptIn && HasCurrentTermsAcceptance && _state.ConsentSynced;
    public bool HasSavedLicenseKey => File.Exists(_keyPath);

    public async Task<LicenseAccessResult> AcceptCurrentTermsAsync(bool analyticsOptIn, string deviceName)
    {
        // Acceptance is stored locally before the sync. It remains when the sync fails or the
        // service is not configured.
        _state.AcceptedTermsVersion = CommerceRequestPolicy.TermsVersion;
        SaveAnalyticsChoice(analyticsOptIn, deviceName);
        return await SyncConsentAsync();
    }

    public void SaveAnalyticsChoice(bool analyticsOptIn, string deviceName)
    {
        _state.AnalyticsOptIn = analyticsOptIn;
        _state.DeviceName = deviceName.Trim();
        // Every change of choice marks the consent unsynced, which stops analytics events until
        // SyncConsentAsync succeeds again.
        _state.ConsentSynced = false;
        SaveState();
    }

    public async Task<LicenseAccessResult> SyncConsentAsync()
    {
        var result = await SendAsync("consent", new Dictionary<string, object>());
        if (result.Success)
        {
            _state.ConsentSynced = true;
            SaveState();
        }

        return result;
    }

    public Task<LicenseAccessResult> AuthorizeLaunchAsync(CancellationToken cancellationToken = default) => ValidateAsync(cancellationToken);

    public Task<LicenseAccessResult> ValidateAsync(CancellationToken cancellationToken = default)
    {
        // The result is ignored on purpose. For validate, the call succeeds even with a bad digest
        // and simply adds no device fields.
        WindowsTrialDeviceIdentity.TryCreateRequestFields("validate", TrialDeviceDigest(), out var fields);
        return SendAsync("validate", new Dictionary<string, object>(fields), sendSavedKey: true, cancellationToken);
    }

    public Task<LicenseAccessResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        // A trial needs a readable device digest. Without one, no request is sent.
        if (!WindowsTrialDeviceIdentity.TryCreateRequestFields("trial", TrialDeviceDigest(), out var fields))
            return Task.FromResult(new LicenseAccessResult(false, false, "A trial can't be started on this PC because its Windows device identity could not be read."));
        return SendAsync("trial", new Dictionary<string, object>(fields), cancellationToken: cancellationToken);
    }

    public async Task<LicenseAccessResult> RedeemVoucherAsync(string code, CancellationToken cancellationToken = default)
    {
        // The code is also passed as a secret, so a service message that echoes it is never shown.
        var result = await SendAsync("voucher", new Dictionary<string, object> { ["voucher_code"] = code }, false, cancellationToken, code);
        // Only a key returned by the service is saved. The voucher code itself never is.
        if (result.Success && !string.IsNullOrEmpty(result.ReusableLicenseKey)) SaveLicenseKey(result.ReusableLicenseKey);
        return result;
    }

    public async Task<LicenseAccessResult> ActivateLicenseKeyAsync(string key)
    {
        var result = await SendAsync("activate", new Dictionary<string, object> { ["license_key"] = key }, false, default, key);
        // The key is stored only after the service accepts it, so a refused key leaves no file.
        if (result.Success) SaveLicenseKey(key);
        return result;
    }

    public async Task<LicenseAccessResult> BeginCheckoutAsync()
    {
        var result = await SendAsync("checkout", new Dictionary<string, object>());
        // A checkout URL reaches the caller only after it passes the trust check. A success with
        // an untrusted or missing URL becomes a failure, and a failure has its URL cleared.
        if (result.Success && result.CheckoutUrl is { } url && CommerceRequestPolicy.IsTrustedCheckoutUrl(url)) return result;
        return result.Success
            ? new LicenseAccessResult(false, result.Active, "The licensing service did not return a trusted checkout address. Nothing was opened.")
            : result with { CheckoutUrl = null };
    }

    public Task<LicenseAccessResult> LoadDevicesAsync() => SendAsync("devices", new Dictionary<string, object>(), sendSavedKey: true);

    public Task<LicenseAccessResult> DeactivateDeviceAsync(string deviceId)
        => SendAsync("deactivate", new Dictionary<string, object> { ["device_id"] = deviceId }, sendSavedKey: true);

    public Task<LicenseAccessResult> ExportPrivacyDataAsync() => SendAsync("export", new Dictionary<string, object>());

    public async Task<LicenseAccessResult> DeletePrivacyDataAsync()
    {
        var result = await SendAsync("delete", new Dictionary<string, object>());
        // The local key file is removed only after the service confirms the deletion. File.Delete
        // does nothing when the file is absent.
        if (result.Success) File.Delete(_keyPath);
        return result;
    }

    /// <summary>
    /// Returns at once; the event is sent in the background, and only with the user's synced
    /// opt-in. Failures are ignored.
    /// </summary>
    public void RecordEvent(string name, string? fromPage = null, string? toPage = null, string? reasonCode = null, int? value = null)
    {
        if (!CanSendAnalyticsEvents) return;
        var fields = new Dictionary<string, object> { ["event"] = name };
        if (fromPage is not null) fields["from_page"] = fromPage;
        if (toPage is not null) fields["to_page"] = toPage;
        if (reasonCode is not null) fields["reason_code"] = reasonCode;
        if (value is { } number) fields["value"] = number;
        // The task is not awaited. Network and JSON errors already come back as failed results,
        // which are discarded here.
        _ = Task.Run(() => SendAsync("event", fields));
    }

    public string? ReadSavedLicenseKeyForExplicitCopy() => ReadSavedLicenseKey();

    private async Task<LicenseAccessResult> SendAsync(string action, Dictionary<string, object> fields, bool sendSavedKey = false,
        CancellationToken cancellationToken = default, params string[] secrets)
    {
        // The not-configured check comes first, so an unconfigured service reports that and never
        // a missing terms acceptance.
        if (_http.BaseAddress is null)
            return new LicenseAccessResult(false, false, "The licensing service is not configured. Protected launch features stay locked; backups and Zoom Web App remain available.");
        if (!CommerceRequestPolicy.MaySendAuthenticatedRequest(_state.AcceptedTermsVersion))
            return new LicenseAccessResult(false, false, "Accept the current End User License Agreement before using the licensing service.");

        var body = new Dictionary<string, object> { ["installation_id"] = _state.InstallationId };
        // Later entries overwrite earlier ones. Call fields win over the metadata, and the saved
        // key, when requested, replaces any license_key field.
        foreach (var (name, item) in CommerceRequestPolicy.Metadata(_state.AnalyticsOptIn, _state.DeviceName, Platform)) body[name] = item;
        foreach (var (name, item) in fields) body[name] = item;
        // The key is read even when it is not sent, so it can still be removed from the service's
        // message.
        var savedKey = ReadSavedLicenseKey();
        if (sendSavedKey && !string.IsNullOrEmpty(savedKey)) body["license_key"] = savedKey;
        try
        {
            using var response = await _http.PostAsJsonAsync("v1/" + action, body, cancellationToken);
            var answer = await response.Content.ReadFromJsonAsync<ServiceAnswer>(cancellationToken);
            if (answer is null) return new LicenseAccessResult(false, false, CommerceRequestPolicy.SafeServiceMessage(null));
            // Success and active both need a success status and the body's own flag. A 200 with
            // success false fails, and so does an error status with success true.
            var success = response.IsSuccessStatusCode && answer.Success;
            // The message is cleaned of every secret involved: the caller's, the installation id,
            // the saved key and any returned key. Absent values are passed as empty strings.
            var message = CommerceRequestPolicy.SafeServiceMessage(answer.Message,
                [.. secrets, _state.InstallationId, savedKey ?? string.Empty, answer.LicenseKey ?? string.Empty]);
            // The export is passed on as raw JSON text. An absent export or a JSON null export
            // gives null.
            return new LicenseAccessResult(success, response.IsSuccessStatusCode && answer.Active, message, answer.Kind, answer.ExpiresAt,
                answer.CheckoutUrl, answer.LicenseKey, answer.Devices, answer.ActivationLimit,
                answer.Export is { ValueKind: not JsonValueKind.Null } export ? export.GetRawText() : null);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            // Cancellation lands here too, because TaskCanceledException is caught. Any other
            // exception type propagates.
            return new LicenseAccessResult(false, false, CommerceRequestPolicy.SafeServiceMessage(null));
        }
    }

    /// <summary>
    /// The file is decrypted with DPAPI in CurrentUser scope, so only the Windows user who saved it
    /// can read it back.
    /// </summary>
    private string? ReadSavedLicenseKey() => File.Exists(_keyPath)
        ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_keyPath), null, DataProtectionScope.CurrentUser))
        : null;

    private void SaveLicenseKey(string key)
        => File.WriteAllBytes(_keyPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));

    private void SaveState() => File.WriteAllText(_statePath, JsonSerializer.Serialize(_state));

    /// <summary>
    /// An unreadable or malformed MachineGuid yields an empty digest, which a trial request then
    /// rejects.
    /// </summary>
    private static string TrialDeviceDigest() => WindowsTrialDeviceIdentity.HashMachineGuid(ReadMachineGuid() ?? string.Empty) ?? string.Empty;

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid in the 64-bit view; null where it can't be
    /// read.
    /// </summary>
    private static string? ReadMachineGuid()
    {
        // The registry API exists only on Windows. Elsewhere the digest comes out empty.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view is requested explicitly, so a 32-bit process does not read the
            // redirected WOW6432Node branch.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return cryptography?.GetValue("MachineGuid") as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed class LocalState
    {
        public string InstallationId { get; set; } = string.Empty;
        public string? AcceptedTermsVersion { get; set; }
        public bool AnalyticsOptIn { get; set; }
        public string DeviceName { get; set; } = string.Empty;
        public bool ConsentSynced { get; set; }
    }

    private sealed record ServiceAnswer(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("kind")] string? Kind,
        [property: JsonPropertyName("expires_at")] DateTimeOffset? ExpiresAt,
        [property: JsonPropertyName("checkout_url")] string? CheckoutUrl,
        [property: JsonPropertyName("license_key")] string? LicenseKey,
        [property: JsonPropertyName("devices")] ActivatedDevice[]? Devices,
        [property: JsonPropertyName("activation_limit")] int? ActivationLimit,
        [property: JsonPropertyName("export")] JsonElement? Export);
}
