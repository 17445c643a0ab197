using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using MeetingHelper.Core;
using MeetingHelper.Windows.Services;
using Xunit;

namespace MeetingHelper.Tests;

public sealed class LicenseAccessServiceTests : IDisposable
{
    private const string Refusal = """{"success": false, "active": false, "message": "Refused by the service."}""";
    /// <summary>
    /// Each test gets its own folder, because xUnit builds a new instance per test, so state files
    /// never carry over.
    /// </summary>
    private readonly string _stateFolder = Path.Combine(Path.GetTempPath(), "mh-license-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceHandler _handler = new();

    public void Dispose() { if (Directory.Exists(_stateFolder)) Directory.Delete(_stateFolder, recursive: true); }

    private LicenseAccessService CreateService(bool configured = true) => new(
        new HttpClient(_handler) { BaseAddress = configured ? new Uri("http://127.0.0.1:5080/") : null }, _stateFolder);

    private async Task<LicenseAccessService> AcceptedService(bool analyticsOptIn = false)
    {
        var service = CreateService();
        _handler.Answer = _ => (HttpStatusCode.OK, """{"success": true, "active": false, "message": "Consent saved."}""");
        Assert.True((await service.AcceptCurrentTermsAsync(analyticsOptIn, "Front desk")).Success);
        // The consent request is removed here, so each test counts only its own requests.
        _handler.Requests.Clear();
        return service;
    }

    [Fact]
    public async Task NothingIsSentBeforeTheTermsAreAcceptedOrWithoutAConfiguredService()
    {
        var service = CreateService();
        var beforeTerms = await service.ValidateAsync();
        Assert.False(beforeTerms.Success);
        Assert.False((await service.RedeemVoucherAsync("CODE")).Active);
        Assert.False((await service.BeginCheckoutAsync()).Success);

        var unconfigured = CreateService(configured: false);
        // Acceptance is kept even though the sync cannot be sent. The differing message shows
        // which check stopped the call.
        var accepted = await unconfigured.AcceptCurrentTermsAsync(false, "");
        Assert.True(unconfigured.HasCurrentTermsAcceptance);
        Assert.False(accepted.Success);
        Assert.NotEqual(beforeTerms.Message, accepted.Message);
        Assert.False((await unconfigured.AuthorizeLaunchAsync()).Active);
        // Neither service reached the handler.
        Assert.Empty(_handler.Requests);
    }

    [Fact]
    public async Task ARefusalGivesAFailedInactiveResultWithTheServicesMessage()
    {
        var service = await AcceptedService();
        _handler.Answer = _ => (HttpStatusCode.Forbidden, Refusal);

        var result = await service.AuthorizeLaunchAsync();

        // The refusal message is passed through unchanged because it contains no secret.
        Assert.Equal(new LicenseAccessResult(false, false, "Refused by the service."), result);
        var (path, body) = Assert.Single(_handler.Requests);
        Assert.Equal("/v1/validate", path);
        Assert.Equal(CommerceRequestPolicy.TermsVersion, body.GetProperty("terms_version").GetString());
        Assert.Equal("windows", body.GetProperty("platform").GetString());
        Assert.Equal("Front desk", body.GetProperty("device_name").GetString());
        // The installation id is sent in its 32-character form.
        Assert.Equal(32, body.GetProperty("installation_id").GetString()!.Length);
        // No key has been saved, so validate sends none.
        Assert.False(body.TryGetProperty("license_key", out _));

        // A 200 response with a non-JSON body raises a JsonException, which becomes the generic
        // failure message.
        _handler.Answer = _ => (HttpStatusCode.OK, "<html>maintenance</html>");
        Assert.Equal(CommerceRequestPolicy.SafeServiceMessage(null), (await service.ValidateAsync()).Message);
        _handler.Answer = _ => throw new HttpRequestException("offline");
        Assert.False((await service.ValidateAsync()).Success);
    }

    [Fact]
    public async Task AnswersThatEchoTheKeyOrVoucherCodeAreNotShown()
    {
        var service = await AcceptedService();
        // The fake service echoes the code in lowercase, so the cleaning must ignore case.
        _handler.Answer = request => (HttpStatusCode.BadRequest, JsonSerializer.Serialize(new
        {
            success = false, active = false,
            message = "Unknown code " + (request.TryGetProperty("voucher_code", out var code) ? code : request.GetProperty("license_key")).GetString()!.ToLowerInvariant()
        }));

        var voucher = await service.RedeemVoucherAsync("STAFF-VOUCHER-1");
        var activation = await service.ActivateLicenseKeyAsync("LS-KEY-1234");

        Assert.DoesNotContain("voucher-1", voucher.Message, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("key-1234", activation.Message, StringComparison.OrdinalIgnoreCase);
        Assert.False(activation.Success);
        // A refused activation leaves no key file behind.
        Assert.False(service.HasSavedLicenseKey);
        Assert.Equal(new[] { "/v1/voucher", "/v1/activate" }, _handler.Requests.Select(request => request.Path));
    }

    [Fact]
    public async Task ATrialWithoutAMachineGuidFailsWithoutARequest()
    {
        var service = await AcceptedService();

        // Outside Windows the MachineGuid can't be read, so the digest is empty and the trial
        // stops before any request.
        var result = await service.StartTrialAsync();

        Assert.False(result.Success);
        Assert.Empty(_handler.Requests);
    }

    [Fact]
    public async Task CheckoutOpensOnlyATrustedAddress()
    {
        var service = await AcceptedService();
        // The look-alike host is refused. The success becomes a failure and the URL is dropped.
        _handler.Answer = _ => (HttpStatusCode.OK, """{"success": true, "checkout_url": "https://store.lemonsqueezy.com.evil.example/checkout/buy/1"}""");
        var untrusted = await service.BeginCheckoutAsync();
        Assert.False(untrusted.Success);
        Assert.Null(untrusted.CheckoutUrl);

        _handler.Answer = _ => (HttpStatusCode.OK, """{"success": true, "message": "Opening checkout.", "checkout_url": "https://store.lemonsqueezy.com/checkout/buy/1"}""");
        Assert.Equal("https://store.lemonsqueezy.com/checkout/buy/1", (await service.BeginCheckoutAsync()).CheckoutUrl);
    }

    [Fact]
    public async Task DevicesActivationLimitAndExportAreRead()
    {
        var service = await AcceptedService();
        _handler.Answer = _ => (HttpStatusCode.OK, """
            {"success": true, "active": false, "message": "2 devices.", "activation_limit": 3, "export": {"events": [1, 2]},
             "devices": [{"id": "d1", "name": "Front desk", "current": true, "last_seen": "2026-12-01T10:00:00Z"},
                         {"id": "d2", "name": "Laptop", "current": false}]}
            """);

        var devices = await service.LoadDevicesAsync();
        // All three calls get the same canned answer, so the deactivate result also lists two
        // devices.
        var deactivated = await service.DeactivateDeviceAsync("d2");
        var export = await service.ExportPrivacyDataAsync();

        Assert.Equal(3, devices.ActivationLimit);
        Assert.Equal(new[] { "d1", "d2" }, devices.Devices!.Select(device => device.Id));
        Assert.True(devices.Devices![0].Current);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.Zero), devices.Devices[0].LastSeen);
        // The second request is the deactivation.
        Assert.Equal("d2", _handler.Requests.ElementAt(1).Body.GetProperty("device_id").GetString());
        Assert.Equal(2, deactivated.Devices!.Length);
        Assert.Equal(2, JsonDocument.Parse(export.ExportJson!).RootElement.GetProperty("events").GetArrayLength());
    }

    [Fact]
    public async Task EventsNeedTheOptInAndASyncedConsent()
    {
        var service = await AcceptedService(analyticsOptIn: false);
        // The user has opted out, so this event is dropped before any request.
        service.RecordEvent("page_view", "Launch", "Help & FAQ");
        service.SaveAnalyticsChoice(true, "Front desk");
        // The new opt-in has not been synced yet, so events stay blocked.
        Assert.False(service.CanSendAnalyticsEvents);
        service.RecordEvent("rating", value: 4);
        // The pause gives any background send that was started by mistake time to arrive.
        await Task.Delay(200);
        Assert.Empty(_handler.Requests);

        // This sync is the first queued request. The event is the second.
        Assert.True((await service.SyncConsentAsync()).Success);
        Assert.True(service.CanSendAnalyticsEvents);
        service.RecordEvent("launch_failure", reasonCode: "local_operation_failed");

        // Events go out on a background task, so the test polls for up to ten seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (_handler.Requests.Count < 2 && DateTime.UtcNow < deadline) await Task.Delay(20);
        var (path, body) = _handler.Requests.Last();
        Assert.Equal("/v1/event", path);
        Assert.Equal("launch_failure", body.GetProperty("event").GetString());
        Assert.Equal("local_operation_failed", body.GetProperty("reason_code").GetString());
        Assert.True(body.GetProperty("analytics_opt_in").GetBoolean());
        // The value argument was not given, so the field is left out rather than sent as null.
        Assert.False(body.TryGetProperty("value", out _));
    }

    private sealed class ServiceHandler : HttpMessageHandler
    {
        /// <summary>
        /// The default answer is a refusal, so an unprepared test sees failed results rather than
        /// errors.
        /// </summary>
        public Func<JsonElement, (HttpStatusCode Status, string Body)> Answer { get; set; } = _ => (HttpStatusCode.Forbidden, Refusal);
        /// <summary>
        /// A concurrent queue is used because event requests arrive from background tasks.
        /// </summary>
        public ConcurrentQueue<(string Path, JsonElement Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Assert.Equal(HttpMethod.Post, request.Method);
            // The body is parsed here, so any request that is not JSON fails the test.
            var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement;
            Requests.Enqueue((request.RequestUri!.AbsolutePath, body));
            var (status, text) = Answer(body);
            return new HttpResponseMessage(status) { Content = new StringContent(text, Encoding.UTF8, "application/json") };
        }
    }
}
