/*
 * Immutable records for change requests and client server settings, where the endpoint comes from
 * ApiBaseUrl if set, else Url.
 */
namespace FlameSending.Shared;

public record AccessChange(string UserId, long Until, string Reason);

public record BlockChange(string UserId, bool Blocked, string Reason);

public record SessionRevoke(string SessionId);

public record PasswordChange(string UserId, string Password);

public record RenewalChange(bool Cancel);

public record ClientServerSettings(
    string Url,
    string PublicKeyPem)
{
    public string? ApiBaseUrl { get; init; }

    /// <summary>
    /// A whitespace-only ApiBaseUrl such as "  " counts as unset and falls back to Url.
    /// </summary>
    public string EffectiveUrl =>
        string.IsNullOrWhiteSpace(ApiBaseUrl) ? Url : ApiBaseUrl;
}
