/*
 * Immutable result record whose first three values are required, while every later value defaults
 * to null when omitted.
 */
namespace MeetingHelper.Windows.Services;

public sealed record LicenseAccessResult(
    bool Success,
    bool Active,
    string Message,
    string? Kind = null,
    DateTimeOffset? ExpiresAt = null,
    string? CheckoutUrl = null,
    string? ReusableLicenseKey = null,
    ActivatedDevice[]? Devices = null,
    int? ActivationLimit = null,
    string? ExportJson = null);
