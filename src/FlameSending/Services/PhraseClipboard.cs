/*
 * Copies a phrase's text to the clipboard, retrying briefly while the clipboard is busy, logs a
 * pass or fail diagnostic and returns whether the copy succeeded.
 */
using System.Windows;
using System.Windows.Threading;
using FlameSending.Models;

namespace FlameSending.Services;

/// <summary>Library copy is an action, not a toggle. A busy clipboard gets
/// a tiny finite retry and then fails.</summary>
public static class PhraseClipboard {
    public static async Task<bool> CopyAsync(
        Phrase phrase,
        Action<string>? write = null,
        Func<int, Task>? delay = null) {
        var value = phrase.Text;
        write ??= text => Clipboard.SetText(text, TextDataFormat.UnicodeText);
        delay ??= ms => Task.Delay(ms);
        Exception? failure = null;
        // ExternalException, which a busy clipboard raises, gets up to three tries with a 60 ms
        // wait between them but none after the last; any other exception ends the loop at once.
        for (int attempt = 0; attempt < 3; attempt++) {
            try {
                write(value);
                PipelineDiagnostics.LibraryEvent(DiagnosticStage.PhraseCopy, 1, null, DiagnosticOutcome.Pass);
                return true;
            } catch (System.Runtime.InteropServices.ExternalException ex) {
                failure = ex;
                if (attempt < 2) await delay(60);
            } catch (Exception ex) {
                failure = ex;
                break;
            }
        }
        PipelineDiagnostics.LibraryEvent(DiagnosticStage.PhraseCopy, 1, null, DiagnosticOutcome.Fail, failure);
        return false;
    }
}
