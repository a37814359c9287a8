/*
 * Carries a payload string with its signature string; nothing is verified here.
 */
namespace FlameSending.Shared;

public record SignedLicense(string Payload, string Signature);
