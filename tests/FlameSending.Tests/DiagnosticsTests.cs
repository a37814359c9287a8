/*
 * Checks that the diagnostics report contains the snapshot fields and only the log lines SafeEvent
 * accepts. A folder with one safe line and one line of user text is built, then the report built
 * from it is searched.
 */
using FlameSending.Services;
using Xunit;

namespace FlameSending.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ReportHoldsTheSnapshotAndOnlySafeLogLines()
    {
        var folder = TestSetup.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "Logs"));
        // The first line uses only the allowed characters. The second contains non-Latin text and
        // must be dropped.
        File.WriteAllLines(Path.Combine(folder, "Logs", "input-diagnostics.log"),
        [
            "2026-12-01T10:00:00.0000000+00:00 QuickMessage matched access=True master=True paused=False",
            "2026-12-01T10:00:01.0000000+00:00 Voice text Привет, мир",
        ]);
        // LastSave false should render as FAIL. UpdaterHealth and VoiceWorker are left unset so
        // their default markers are checked.
        var snapshot = new RcDiagnosticSnapshot(DateTimeOffset.UnixEpoch, "9.8.7", "10.0.26100", "X64", 144, 96, "medium",
            false, true, false, true, true, 3, true, true, false, true, "Stopped / not ready", "No", true) { Migration = "MIGRATED", LastSave = false };

        var report = RcDiagnosticReport.Build(snapshot, folder, DateTimeOffset.UnixEpoch.AddDays(1));

        foreach (var line in new[] { "Version: 9.8.7", "DPI: 144x96", "Quick bindings: 3", "Voice worker: Stopped / not ready", "Migration: MIGRATED",
            "Last save: FAIL", "Updater: UNKNOWN", "VOICE WORKER\nNOT OBSERVED", "QuickMessage matched access=True" })
            Assert.Contains(line, report);
        // Stage status comes from shared pipeline state that other tests may have changed, so any
        // of the three outcomes is accepted.
        Assert.Matches(@"\nPhraseLibrary Save: (PASS|FAIL|NOT OBSERVED)\n", report);
        Assert.DoesNotContain("Привет", report);
    }

    [Theory]
    [InlineData("Voice text Привет")]
    [InlineData("Login user@example.com")]
    [InlineData("Path C:\\Users\\name")]
    [InlineData("Said \"hello\"")]
    [InlineData("line\nbreak")]
    public void SafeEventRejectsWhatMayBeUserText(string metadata)
    {
        // This line shows that colons, commas, slashes and parentheses are all within the allowed
        // character set.
        Assert.NotNull(RcDiagnosticReport.SafeEvent("2026-12-01T10:00:00.0000000Z SendInput inputTypes=1:4 keyboardFlags=4:1,6:1 (Voice/Radial ignore injected input)"));
        Assert.Null(RcDiagnosticReport.SafeEvent("2026-12-01T10:00:00.0000000Z " + metadata));
        // The same kind of metadata without a leading timestamp is rejected.
        Assert.Null(RcDiagnosticReport.SafeEvent("QuickMessage matched access=True"));
    }
}
