/*
 * Keeps a fixed catalog of three speech models, each with an expected byte size and SHA-256 hash,
 * and downloads them into a local folder. DownloadAsync streams into a ".part" file and resumes
 * with a Range request where possible. It follows redirects by hand so each hop can be checked,
 * and it retries transient failures. A file gets its final name only after VerifyAsync matches
 * both size and hash. The same check skips a download that is already complete.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using FlameSending.Services;
using FlameSending.Views;

namespace FlameSending.Voice;
public sealed record VoiceModel(string Id, string Name, long Bytes, string Sha256)
{
    public static readonly VoiceModel Standard = new("base", "Fast — base (141 MiB)", 147_951_465, "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe");
    public static readonly VoiceModel Balanced = new("small-q5_1", "Balanced (Recommended) — small Q5 (181 MiB)", 190_085_487, "ae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb");
    public static readonly VoiceModel HighQuality = new("small", "High Quality — small (465 MiB)", 487_601_967, "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b");
    public string DisplayName => LocalizationService.Current[Name];
    public string Url => "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-" + Id + ".bin";
    /// <summary>
    /// Any id outside the three catalog entries throws ArgumentException.
    /// </summary>
    public static VoiceModel Get(string id) => id switch { "base" => Standard, "small-q5_1" => Balanced, "small" => HighQuality, _ => throw new ArgumentException("Unknown model.") };
}
public sealed class ModelManager
{
    public string Folder { get; }
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Without a folder argument, models are stored under Log.Folder in Voice/Models.
    /// </summary>
    public ModelManager(string? folder = null) => Folder = folder ?? Path.Combine(Log.Folder, "Voice", "Models");
    public string PathFor(VoiceModel model) => Path.Combine(Folder, "ggml-" + model.Id + ".bin");
    public static async Task<bool> VerifyAsync(string path, VoiceModel model, CancellationToken ct = default)
    {
        // The length check runs first, so a file of the wrong size is rejected without hashing it.
        // Convert.ToHexString yields uppercase, hence the case-insensitive compare.
        if (!File.Exists(path) || new FileInfo(path).Length != model.Bytes) return false;
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, ct));
        return hash.Equals(model.Sha256, StringComparison.OrdinalIgnoreCase);
    }
    public async Task DeleteAsync(VoiceModel model)
    {
        await gate.WaitAsync();
        try { File.Delete(PathFor(model)); }
        finally { gate.Release(); }
    }
    public async Task DownloadAsync(VoiceModel model, IProgress<double>? progress, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        Directory.CreateDirectory(Folder); var target = PathFor(model); using var diagnostic = Log.Stage("Voice.Download");
        if (File.Exists(target) && await VerifyAsync(target, model, ct)) { progress?.Report(1); return; }
        var temp = target + ".part"; for (var attempt = 0; attempt < 3; attempt++)
        {
            // A leftover part file sets the resume offset. A part file longer than the model
            // cannot be a valid prefix and is discarded.
            long start = File.Exists(temp) ? new FileInfo(temp).Length : 0; if (start > model.Bytes) { File.Delete(temp); start = 0; }
            // On the first two attempts, if the call is not cancelled, an HttpRequestException,
            // IOException or TaskCanceledException waits 1 s and then 2 s (1000 << attempt) before
            // retrying. Other exceptions, including InvalidDataException, and any third failure
            // propagate.
            try
            {
                // Automatic redirects are off so the loop below can check each target. The client
                // disposes the handler only when it created the handler itself, not when the
                // caller supplied a transport.
                var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false, SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13, DefaultProxyCredentials = CredentialCache.DefaultCredentials }; using var client = new HttpClient(handler, transport == null) { Timeout = TimeSpan.FromMinutes(30) }; Uri current = new(model.Url);
                using var request = new HttpRequestMessage(HttpMethod.Get, current); if (start > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, null); var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                try
                {
                    for (var redirect = 0; response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectKeepVerb or HttpStatusCode.RedirectMethod or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect; redirect++)
                    {
                        // More than five redirects, or a missing Location, yields null and fails.
                        // A relative Location is resolved against the current URL. The target must
                        // be https and must pass MainWindow.ValidUpdateUrl, and the Range header
                        // is sent again on each hop.
                        var uri = redirect >= 5 || response.Headers.Location == null ? null : response.Headers.Location!.IsAbsoluteUri ? response.Headers.Location! : new Uri(current, response.Headers.Location!);
                        if (uri == null || uri.Scheme != Uri.UriSchemeHttps || !MainWindow.ValidUpdateUrl(uri.ToString())) throw new HttpRequestException("Invalid redirect");
                        current = uri; using var next = new HttpRequestMessage(HttpMethod.Get, uri); if (start > 0) next.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, null); var nextResponse = await client.SendAsync(next, HttpCompletionOption.ResponseHeadersRead, ct); response.Dispose(); response = nextResponse;
                    }
                    // A 416 while the part file already holds every byte means the earlier run
                    // finished writing. After verification the file is promoted without
                    // downloading again.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(temp) && new FileInfo(temp).Length == model.Bytes && await VerifyAsync(temp, model, ct)) { File.Move(temp, target, true); progress?.Report(1); return; }
                    long offset;
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        // A 206 is accepted only if a range was requested and the server starts
                        // exactly at that offset.
                        if (start == 0 || response.Content.Headers.ContentRange?.From != start) throw new InvalidDataException("Invalid resume range.");
                        offset = start;
                    }
                    else
                    {
                        // Any other response means the range was ignored. The part file is
                        // dropped, and the full body must be exactly model.Bytes long.
                        if (start > 0) File.Delete(temp);
                        response.EnsureSuccessStatusCode();
                        if (response.Content.Headers.ContentLength != model.Bytes) throw new InvalidDataException("Unexpected model size.");
                        offset = 0;
                    }
                    // Resuming appends to the part file. Progress is bytes on disk over the
                    // expected size, so a download resumed at half the model starts reporting at
                    // 0.5.
                    await using (var input = await response.Content.ReadAsStreamAsync(ct))
                    await using (var output = new FileStream(temp, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None, 81920, true))
                    { var buffer = new byte[81920]; var total = offset; int n; while ((n = await input.ReadAsync(buffer, ct)) > 0) { await output.WriteAsync(buffer.AsMemory(0, n), ct); total += n; progress?.Report((double)total / model.Bytes); } }
                    // A hash mismatch deletes the part file, so no later attempt resumes from bad
                    // data.
                    if (!await VerifyAsync(temp, model, ct)) { File.Delete(temp); throw new InvalidDataException("Model checksum mismatch."); }
                    File.Move(temp, target, true); progress?.Report(1); return;
                }
                finally { response.Dispose(); }
            }
            catch (Exception e) when (attempt < 2 && !ct.IsCancellationRequested && e is HttpRequestException or IOException or TaskCanceledException) { await Task.Delay(1000 << attempt, ct); }
        }
    }
}
