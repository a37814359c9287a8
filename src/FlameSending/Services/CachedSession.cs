using FlameSending.Shared;

namespace FlameSending.Services;

/// <summary>
/// Last entitlement proof a server returned for this device.
/// </summary>
public sealed class CachedSession
{
    public string Token { get; set; } = "";
    /// <summary>
    /// Each new instance gets a fresh id; a deserialized value replaces it.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString();
    public SignedLicense? License { get; set; }
    public long HighestUtc { get; set; }
    public bool Revoked { get; set; }
}
