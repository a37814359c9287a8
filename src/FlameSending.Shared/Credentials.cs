/*
 * Bundles a login, password, device identifier and device name into one immutable value.
 */
namespace FlameSending.Shared;

public record Credentials(string Login, string Password, string DeviceId, string DeviceName);
