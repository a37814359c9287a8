/*
 * Pairs a token string with a signed license in one immutable value.
 */
namespace FlameSending.Shared;

public record SessionReply(string Token, SignedLicense License);
