/*
 * Holds a release manifest and classifies an installed version against it. Check runs Validate
 * first, so a malformed manifest throws before any comparison. Both rely on SemanticVersion.Parse,
 * which throws FormatException on bad version text.
 */
using System.Text.RegularExpressions;

namespace FlameSending.Shared;

public sealed record AppRelease(
    string LatestVersion,
    string MinimumSupportedVersion,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    DateTimeOffset PublishedAtUtc,
    string PurchaseUrl)
{
    public void Validate()
    {
        var latest = SemanticVersion.Parse(LatestVersion);
        var minimum = SemanticVersion.Parse(MinimumSupportedVersion);
        // Every broken rule gives the same exception. An empty purchase link is allowed, but the
        // download link must be https.
        if (minimum.CompareTo(latest) > 0 ||
            !IsHttps(DownloadUrl) ||
            !Regex.IsMatch(Sha256 ?? "", @"\A[0-9a-fA-F]{64}\z") ||
            ReleaseNotes is null || ReleaseNotes.Length > 20000 ||
            PublishedAtUtc == default ||
            (!string.IsNullOrEmpty(PurchaseUrl) && !IsHttps(PurchaseUrl)))
            throw new InvalidDataException("Invalid release manifest.");
    }
    public UpdateKind Check(string current)
    {
        Validate();
        var installed = SemanticVersion.Parse(current);
        // Example: with minimum 2.0.0 and latest 2.3.0, installed 1.9.0 gives Required, 2.1.0
        // gives Optional, and 2.3.0 or later gives None.
        return installed.CompareTo(SemanticVersion.Parse(MinimumSupportedVersion)) < 0 ? UpdateKind.Required :
            installed.CompareTo(SemanticVersion.Parse(LatestVersion)) < 0 ? UpdateKind.Optional : UpdateKind.None;
    }
    public static bool IsHttps(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u) &&
        u.Scheme == "https" && string.IsNullOrEmpty(u.UserInfo);
}
