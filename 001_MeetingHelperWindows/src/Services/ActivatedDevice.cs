using System.Text.Json.Serialization;

namespace MeetingHelper.Windows.Services;

/// <summary>
/// A device on which the licence is activated, as the licensing service lists it and the Devices
/// tab shows it.
/// </summary>
public sealed record ActivatedDevice(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("current")] bool Current,
    [property: JsonPropertyName("last_seen")] DateTimeOffset? LastSeen = null)
{
    public string CurrentLabel => Current ? " (this PC)" : string.Empty;
    public string LastSeenText => LastSeen is { } seen ? seen.ToLocalTime().ToString("g") : "not reported";
}
