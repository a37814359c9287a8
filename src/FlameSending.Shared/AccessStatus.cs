/*
 * Immutable record pairing an access decision with role, subscription expiry, block flag, signed
 * license, and optional trial and payment details.
 */
namespace FlameSending.Shared;

public record AccessStatus(
    bool Allowed,
    string Role,
    DateTimeOffset? SubscriptionExpiresAt,
    bool IsBlocked,
    SignedLicense License,
    string AccessType = "none",
    DateTimeOffset? TrialStartedAt = null,
    DateTimeOffset? TrialEndsAt = null,
    long TrialRemainingSeconds = 0,
    bool RequiresPayment = false,
    string? PurchaseUrl = null);
