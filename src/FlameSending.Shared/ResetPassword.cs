/*
 * Pairs a token with a new password and its repeated entry, without validation.
 */
namespace FlameSending.Shared;

public record ResetPassword(string Token, string Password, string RepeatPassword);
