/*
 * Immutable license fields: user and device identity, session, issue and expiry times, status
 * flags and trial details.
 */
namespace FlameSending.Shared;

public record LicenseClaims(
    string Issuer,
    string UserId,
    string Login,
    string Role,
    string DeviceId,
    string SessionId,
    long IssuedAt,
    long? ExpiresAt,
    bool Perpetual,
    bool Enabled,
    string? AccessType = null,
    long? TrialStartedAt = null,
    long? TrialEndsAt = null,
    string? PurchaseUrl = null,
    bool TrialConsumed = false);
