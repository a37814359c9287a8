/*
 * Turns repeated recognition passes over a growing audio buffer into a preview transcript split
 * into committed text and a still-changing tail. ReportAudio receives audio positions and loudness
 * from the capture side. RunAsync polls those positions, asks a snapshot callback for audio
 * starting at NextStartByte, sends it to the recognizer and merges each timed result through
 * Update, which commits words that repeat across passes and keeps the rest as tail words. After
 * Stop, FinishSourceAsync may run one last bounded pass over the end of the full recording and
 * returns the filtered source text. Transcript state is guarded by one lock, while audio positions
 * use Interlocked and Volatile access.
 */
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;

namespace FlameSending.Voice;

public sealed class VoicePreviewSession : IDisposable
{
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Flags that change once from 0 to 1 through Interlocked.Exchange: stopped ends the session,
    /// delivered gates TryMarkDelivered, and tailFlushed limits FinishSourceAsync to one tail pass.
    /// </summary>
    private int stopped, delivered, tailFlushed;
    /// <summary>
    /// Word arrays for the plain string TryUpdate path: previous holds the last candidate's words
    /// and committed holds the prefix that has stopped changing.
    /// </summary>
    private string[] previous = [], committed = [];
    private VoicePreviewText text = new("", "");
    private readonly object gate = new();
    /// <summary>
    /// Byte sizes, with 32000 bytes treated as one second throughout: an 8 s request window and a 1
    /// s overlap behind the committed point.
    /// </summary>
    public const int WindowBytes = 256000;
    public const int OverlapBytes = 32000;
    /// <summary>
    /// Timed words: fixedWords are committed and only appended to, tailWords are the latest pass's
    /// uncommitted words, and previousTail is the pass before, used to find words that repeated.
    /// </summary>
    private readonly List<VoicePreviewWord> fixedWords = [];
    private readonly List<VoicePreviewWord> tailWords = [];
    private VoicePreviewWord[] previousTail = [];
    /// <summary>
    /// End time in seconds of the last committed word, or a pause end set by CommitPause; words
    /// ending within 0.02 s of it count as already committed.
    /// </summary>
    private double committedUntil;
    /// <summary>
    /// Byte positions written by ReportAudio; speechStart stays -1 until the first loud chunk.
    /// lastResultBytes is the audio end of the last accepted timed result.
    /// </summary>
    private int speechStart = -1, lastSpeechEnd, lastAudioEnd, lastResultBytes;

    public static string PreviewMode(string finalMode) => VoiceRecognitionMode.SourceMode(finalMode);
    public static bool EnabledFor(string finalMode) => VoiceRecognitionMode.IsTranslation(finalMode);

    public void ReportAudio(int endByte, float rms)
    {
        if (!Active) return;
        Interlocked.Exchange(ref lastAudioEnd, endByte);
        // Non-finite or quiet chunks (rms below 0.006) update only the audio end, not the speech
        // markers.
        if (!float.IsFinite(rms) || rms < 0.006) return;
        // Sets the onset only once, 1600 bytes (0.05 s) before the first loud chunk's end; later
        // calls find speechStart no longer -1 and leave it alone.
        Interlocked.CompareExchange(ref speechStart, Math.Max(0, endByte - 1600), -1);
        Interlocked.Exchange(ref lastSpeechEnd, endByte);
    }
    public int NextStartByte
    {
        get
        {
            lock (gate)
            {
                // Starts one second before the committed point, e.g. committedUntil 5.0 s gives
                // 160000 - 32000 = 128000.
                var committedStart = Math.Max(0, (int)(committedUntil * 32000.0) - OverlapBytes);
                // Reaches back further, to 0.1 s before the sixth-from-last committed word (or the
                // first if there are fewer), so the recognizer hears recent committed words again
                // and Update can align on them.
                if (fixedWords.Count > 0)
                    committedStart = Math.Min(committedStart, Math.Max(0,
                        (int)(fixedWords[Math.Max(0, fixedWords.Count - 6)].StartSeconds * 32000.0) - 3200));
                // Never starts earlier than 0.1 s before the speech onset; the later of the two
                // wins and is rounded down to an even byte count.
                return Math.Max(Math.Max(0, Volatile.Read(ref speechStart) - 3200), committedStart) / 2 * 2;
            }
        }
    }
    public bool Active => Volatile.Read(ref stopped) == 0;
    public VoicePreviewText Text { get { lock (gate) return text; } }
    /// <summary>
    /// Strips three bracketed tags, then returns empty for text with no Cyrillic letter, for text
    /// matching one of several fixed phrase patterns, and for four or more words that are all one
    /// word ignoring case.
    /// </summary>
    private static string SafeSource(string value)
    {
        value = Regex.Replace(value, @"(?i)\[(музыка|аплодисменты|смех)\]", "").Trim();
        if (!Regex.IsMatch(value, "[А-Яа-яЁё]") ||
            Regex.IsMatch(value, @"(?i)^(субтитры\b.*|продолжение следует[.!…]*|спасибо за просмотр[.!…]*|подписывайтесь[.!…]*)$"))
            return "";
        var words = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length >= 4 && words.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? "" : value;
    }
    public string SourceSnapshot
    {
        get
        {
            lock (gate)
            {
                // Both parts are filtered separately, so a rejected partial leaves the committed
                // text intact, and a single space joins them only when both survive.
                string committed = SafeSource(text.CommittedText), partial = SafeSource(text.CurrentPartialText);
                return (committed + (committed.Length > 0 && partial.Length > 0 ? " " : "") + partial).Trim();
            }
        }
    }
    public VoicePreviewText DisplayText
    {
        get
        {
            lock (gate)
            {
                var committed = SafeSource(text.CommittedText);
                var partial = SafeSource(text.CurrentPartialText);
                // Unlike SourceSnapshot, keeps the two parts apart, with the joining space kept at
                // the end of the committed part.
                return new VoicePreviewText(committed + (committed.Length > 0 && partial.Length > 0 ? " " : ""), partial);
            }
        }
    }
    /// <summary>
    /// Seconds of audio covered by the last accepted timed result, counted from the start of the
    /// buffer.
    /// </summary>
    public double RecognizedThroughSeconds
    { get { lock (gate) return lastResultBytes / 32000.0; } }
    public int MutableWordCount
    { get { lock (gate) return tailWords.Count; } }
    public double LiveLagSeconds
    {
        get
        {
            lock (gate)
            {
                // Last displayed word end: the newest tail word when a filtered partial is
                // showing, else the last committed word, else 0. The lag is the captured audio end
                // minus it, never negative.
                var displayed = SafeSource(text.CurrentPartialText).Length > 0 && tailWords.Count > 0
                    ? tailWords[^1].EndSeconds : fixedWords.Count > 0 ? fixedWords[^1].EndSeconds : 0;
                return Math.Max(0, Volatile.Read(ref lastAudioEnd) / 32000.0 - displayed);
            }
        }
    }
    public CancellationToken Token => cancellation.Token;
    /// <summary>
    /// Text-only merge: a word becomes stable once it matched the previous candidate at the same
    /// index and three more matching words follow it. E.g. previous "a b c d e" and candidate "a b
    /// c d e f" give prefix 5 and stable 2, so "a b" is committed. Candidates with fewer words than
    /// the committed part are refused.
    /// </summary>
    public bool TryUpdate(string candidate, out VoicePreviewText result)
    {
        lock (gate)
        {
            result = text;
            if (!Active || string.IsNullOrWhiteSpace(candidate)) return false;
            var candidateWords = candidate.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (candidateWords.Length < committed.Length) return false;
            int prefix = 0;
            while (prefix < Math.Min(previous.Length, candidateWords.Length) && Equivalent(previous[prefix], candidateWords[prefix])) prefix++;
            // Committed words are never withdrawn, even when the new candidate disagrees with
            // them; the partial is whatever follows the committed count.
            int stable = Math.Max(committed.Length, prefix - 3);
            if (stable > committed.Length) committed = committed.Concat(candidateWords.Skip(committed.Length).Take(stable - committed.Length)).ToArray();
            previous = candidateWords;
            var next = new VoicePreviewText(committed.Length == 0 ? "" : (string.Join(" ", committed) + " "), string.Join(" ", candidateWords.Skip(committed.Length)));
            if (next == text) return false;
            text = next;
            result = text;
            return true;
        }
    }
    /// <summary>
    /// Compares words ignoring case and the listed punctuation at either end, so "Yes," equals
    /// "yes".
    /// </summary>
    private static bool Equivalent(string a, string b) => string.Equals(
        a.Trim('.', ',', '!', '?', ':', ';', '—'),
        b.Trim('.', ',', '!', '?', ':', ';', '—'),
        StringComparison.OrdinalIgnoreCase);
    public void Stop()
    {
        bool first;
        // Setting the flag under the lock waits for any update holding it, and only the first
        // caller cancels the token.
        lock (gate) first = Interlocked.Exchange(ref stopped, 1) == 0;
        if (first) cancellation.Cancel();
    }
    /// <summary>
    /// Returns true to exactly one caller over the session's lifetime.
    /// </summary>
    public bool TryMarkDelivered() => Interlocked.Exchange(ref delivered, 1) == 0;
    public bool TryUpdate(VoicePreviewResult candidate, VoiceAudioSnapshot snapshot, out VoicePreviewText result)
        => Update(candidate, snapshot, false, out result);

    /// <summary>
    /// Merges one timed pass. Tail words that start before this window are committed, since the
    /// pass can no longer revise them. Overlap with committed words is then removed, and words that
    /// matched the previous tail are committed except the last two. finishing lets the final pass
    /// run after Stop.
    /// </summary>
    private bool Update(
        VoicePreviewResult candidate, VoiceAudioSnapshot snapshot, bool finishing,
        out VoicePreviewText result)
    {
        lock (gate)
        {
            result = text;
            if ((!Active && !finishing) || string.IsNullOrWhiteSpace(candidate.Text)
                || SafeSource(candidate.Text).Length == 0) return false;
            // Snapshot byte positions in seconds; start is added to each candidate word time,
            // which is relative to the window.
            double start = snapshot.StartByte / 32000.0, end = snapshot.TotalBytes / 32000.0;
            // Keeps words with text and finite, ordered times that begin inside the window and end
            // at most 0.12 s past it, then clamps the absolute times to the window.
            var words = candidate.Words.Where(w => !string.IsNullOrWhiteSpace(w.Text)
                && double.IsFinite(w.StartSeconds) && double.IsFinite(w.EndSeconds)
                && w.EndSeconds >= w.StartSeconds && w.StartSeconds < end - start
                && w.EndSeconds <= end - start + .12)
                .Select(w => new VoicePreviewWord(w.Text.Trim(), Math.Clamp(start + w.StartSeconds, start, end),
                    Math.Clamp(start + w.EndSeconds, start, end))).ToList();
            if (words.Count == 0) return false;
            foreach (var word in tailWords.Where(w => w.StartSeconds < start)) Commit(word);
            int stableMatch = 0;
            // When the window overlaps committed audio, looks for the longest run (up to 8) of the
            // last committed words repeated near the start of this pass, starting no later than
            // 0.4 s and ending no later than 0.5 s past committedUntil; stableMatch counts the
            // pass words through that run.
            if (start < committedUntil)
                for (int length = Math.Min(8, Math.Min(fixedWords.Count, words.Count)); length >= 1 && stableMatch == 0; length--)
                {
                    int offset = fixedWords.Count - length;
                    for (int first = 0; first + length <= words.Count && words[first].StartSeconds <= committedUntil + .4; first++)
                        if (words[first + length - 1].EndSeconds <= committedUntil + .5 &&
                            Enumerable.Range(0, length).All(i => Equivalent(fixedWords[offset + i].Text, words[first + i].Text)))
                        { stableMatch = first + length; break; }
                }
            if (stableMatch > 0)
            {
                // Drops the re-heard words and moves the rest to start no earlier than
                // committedUntil, with end times at least 0.03 s apart, so the surviving words
                // clear the commit threshold.
                words.RemoveRange(0, stableMatch);
                words = words.Select((w, i) => w with { StartSeconds = Math.Max(w.StartSeconds, committedUntil),
                    EndSeconds = Math.Max(w.EndSeconds, committedUntil + .03 * (i + 1)) }).ToList();
            }
            else words = words.Where(w => w.EndSeconds > committedUntil + .02).ToList();
            // Drops leading words that start before the committed point and repeat the last
            // committed word, so a boundary word is not shown twice.
            while (words.Count > 0 && words[0].StartSeconds < committedUntil - .04 &&
                   fixedWords.Count > 0 && Equivalent(words[0].Text, fixedWords[^1].Text)) words.RemoveAt(0);
            if (words.Count == 0) return false;
            // Uncommitted part of the previous pass; its shared prefix with this pass marks words
            // two passes agreed on.
            var tail = previousTail.Where(w => w.EndSeconds > committedUntil + .02).ToArray();
            int match = 0;
            while (match < Math.Min(tail.Length, words.Count) && Equivalent(tail[match].Text, words[match].Text)) match++;
            // Commits matched words except the last two, stopping at any word that ends within
            // 0.15 s of the window end. E.g. 5 matching words commit the first 3.
            int commitCount = Math.Max(0, match - 2);
            for (int index = 0; index < commitCount && words[index].EndSeconds <= end - .15; index++) Commit(words[index]);
            tailWords.Clear();
            // Words just committed fall out through the committedUntil filter; the rest become the
            // new tail and the reference for the next pass.
            tailWords.AddRange(words.Where(w => w.EndSeconds > committedUntil + .02));
            previousTail = tailWords.ToArray();
            lastResultBytes = snapshot.TotalBytes;
            return Refresh(out result);
        }
    }

    /// <summary>
    /// Called with the full recording once the session has stopped. Runs at most one recognition
    /// over its last seconds with a one-second limit, merges it with finishing set, and returns the
    /// filtered source snapshot. Only cancellation of ct escapes; timeouts and recognizer errors
    /// fall back to the current snapshot.
    /// </summary>
    public async Task<string> FinishSourceAsync(
        byte[] fullPcm,
        Func<byte[], CancellationToken, Task<VoicePreviewResult>> recognize,
        CancellationToken ct)
    {
        // A realtime pass still owns the model, and its session must not report a
        // partial result after the final answer. Once the loop has stopped, complete a
        // bounded tail pass at most once.
        if (Active || Interlocked.Exchange(ref tailFlushed, 1) != 0) return SourceSnapshot;
        // Only a post-pause pass is new information. Repeating the normal growing
        // window would duplicate the speech the model just reported.
        if (lastResultBytes >= Volatile.Read(ref lastSpeechEnd) && lastResultBytes > 0) return SourceSnapshot;
        // Starts at NextStartByte but no earlier than 128000 bytes (4 s) before the end, then at
        // least 16000 bytes (0.5 s) before it. E.g. 400000 bytes with NextStartByte 100000 gives
        // start 272000.
        int start = Math.Clamp(Math.Max(NextStartByte, fullPcm.Length - 128_000),
            0, fullPcm.Length) / 2 * 2;
        start = Math.Min(start, Math.Max(0, fullPcm.Length - 16_000)) / 2 * 2;
        // Skips the pass for less than 0.5 s of audio or when no speech was ever heard.
        if (fullPcm.Length - start < 16_000 || Volatile.Read(ref speechStart) < 0) return SourceSnapshot;
        // The recognizer gets its own copy, which is zeroed in finally.
        byte[] copy = fullPcm.AsSpan(start).ToArray();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(1));
        try
        {
            VoicePreviewResult? result = await recognize(copy, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            // The snapshot spans the copy from start to the full length, so Update offsets word
            // times by start.
            if (result is not null) Update(result, new(copy, start, fullPcm.Length), true, out _);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        finally { Array.Clear(copy); }
        // Throws only when the caller's token was cancelled; other failures above were swallowed.
        ct.ThrowIfCancellationRequested();
        return SourceSnapshot;
    }
    /// <summary>
    /// Appends a word only if it ends more than 0.02 s past the committed point, so committedUntil
    /// only moves forward through commits.
    /// </summary>
    private void Commit(VoicePreviewWord word)
    {
        if (word.EndSeconds <= committedUntil + .02) return;
        fixedWords.Add(word);
        committedUntil = word.EndSeconds;
    }
    /// <summary>
    /// Rebuilds both text parts from the word lists and reports whether the result differs from the
    /// stored text.
    /// </summary>
    private bool Refresh(out VoicePreviewText result)
    {
        var fixedText = JoinWords(fixedWords);
        var volatileText = JoinWords(tailWords);
        result = new(fixedText + (fixedText.Length > 0 && volatileText.Length > 0 ? " " : ""), volatileText);
        if (result == text) return false;
        text = result;
        return true;
    }
    /// <summary>
    /// Commits every tail word at a pause and moves committedUntil at least to the pause end, so
    /// the next window starts after it; returns false without tail words or after Stop.
    /// </summary>
    public bool CommitPause(int endByte, out VoicePreviewText result)
    {
        lock (gate)
        {
            result = text;
            if (!Active || tailWords.Count == 0) return false;
            foreach (var word in tailWords) Commit(word);
            tailWords.Clear();
            previousTail = [];
            committedUntil = Math.Max(committedUntil, endByte / 32000.0);
            return Refresh(out result);
        }
    }
    /// <summary>
    /// Live preview loop: every 40 ms it decides whether new speech or a confirmed quiet period
    /// calls for a pass, recognizes the window from NextStartByte, and publishes DisplayText when
    /// the merge changed something. Passes are spaced by 1.25 times the last pass duration, kept
    /// between 600 and 1000 ms. Any unexpected exception stops the session.
    /// </summary>
    public async Task RunAsync(
        Func<int, int, VoiceAudioSnapshot> snapshot,
        Func<byte[], CancellationToken, Task<VoicePreviewResult>> recognize,
        Action<VoicePreviewText> publish)
    {
        double intervalMs = 600;
        long lastRequest = 0;
        int requestedSpeech = 0;
        int flushedSpeech = 0;
        try
        {
            while (Active)
            {
                await Task.Delay(40, Token);
                int onset = Volatile.Read(ref speechStart), speech = Volatile.Read(ref lastSpeechEnd);
                if (onset < 0) continue;
                if (lastRequest != 0 && Stopwatch.GetElapsedTime(lastRequest).TotalMilliseconds < intervalMs) continue;
                int available = Volatile.Read(ref lastAudioEnd);
                // Quiet is confirmed after 12800 bytes (0.4 s) without a loud chunk; a flush pass
                // then runs once per speech end, even if that speech was already requested.
                bool quietConfirmed = available - speech >= 12_800;
                bool speechNeedsFlush = quietConfirmed && speech > flushedSpeech;
                if (speech <= requestedSpeech && !speechNeedsFlush)
                {
                    // An utterance boundary suppresses partial recognition; show it after its
                    // mandatory pause has elapsed instead of postponing the segment forever.
                    if (available - speech >= 28_800 && CommitPause(speech, out var paused)) publish(paused);
                    continue;
                }
                // Give the pass a minimum amount of speech. An exact next-50ms cadence on
                // busy hardware shrinks the audio until the result is forever refused.
                if (available - onset < 22_400) continue;
                var audio = snapshot(NextStartByte, WindowBytes);
                byte[] pcm = audio.Pcm;
                try
                {
                    // Windows under 0.5 s are skipped, and the first pass needs 0.8 s; the finally
                    // still zeroes the buffer on continue.
                    if (pcm.Length < 16_000 || (lastRequest == 0 && pcm.Length < 25_600)) continue;
                    lastRequest = Stopwatch.GetTimestamp();
                    var watch = Stopwatch.StartNew();
                    requestedSpeech = speech;
                    if (speechNeedsFlush) flushedSpeech = speech;
                    VoicePreviewResult? candidate = null;
                    // A stuck/slowed model callback must stay inside its interval.
                    using (var requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(Token))
                    {
                        // A pass gets at most 1.2 s; a timeout that is not shutdown leaves
                        // candidate null.
                        requestDeadline.CancelAfter(TimeSpan.FromMilliseconds(1200));
                        try
                        {
                            candidate = await recognize(pcm, requestDeadline.Token);
                            requestDeadline.Token.ThrowIfCancellationRequested();
                        }
                        catch (OperationCanceledException) when (!Token.IsCancellationRequested)
                        {
                            // Allow the speech after this timed-out request to be tried again.
                        }
                    }
                    if (candidate is null)
                    {
                        // Resetting the markers makes the same speech eligible for the next pass.
                        requestedSpeech = 0;
                        flushedSpeech = 0;
                    }
                    if (candidate is not null && Active && TryUpdate(candidate, audio, out var changed))
                        publish(DisplayText);
                    // E.g. a 700 ms pass sets the interval to 875 ms, while a 200 ms pass still
                    // waits 600 ms.
                    intervalMs = Math.Clamp(watch.Elapsed.TotalMilliseconds * 1.25, 600, 1000);
                    candidate = null;
                }
                finally { Array.Clear(pcm); }
            }
        }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) { }
        catch { Stop(); }
    }
    /// <summary>
    /// Joins word texts with spaces and removes the space before , . ! ? ; and :.
    /// </summary>
    internal static string JoinWords(IEnumerable<VoicePreviewWord> words)
    { return Regex.Replace(string.Join(" ", words.Select(w => w.Text)), @"\s+([,.!?;:])", "$1"); }
    public void Dispose()
    {
        // Stop cancels the token before the source is disposed.
        Stop();
        cancellation.Dispose();
    }
}
