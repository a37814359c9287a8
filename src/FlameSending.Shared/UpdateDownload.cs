/*
 * Downloads a release installer into a uniquely named file and keeps the file only if its SHA-256
 * matches the manifest. FetchAsync validates the manifest and follows up to five redirects by
 * hand, so every hop is checked for https. It streams the body with a 512 MiB cap, then calls
 * VerifyAsync. Any failure or cancellation deletes the partial file and rethrows.
 */
using System.Security.Cryptography;

namespace FlameSending.Shared;

public static class UpdateDownload
{
    public static async Task<bool> VerifyAsync(string file, string expected)
    {
        await using var s = File.OpenRead(file);
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept lowercase
        // manifest hashes.
        return Convert.ToHexString(await SHA256.HashDataAsync(s)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> FetchAsync(AppRelease release, string folder, CancellationToken cancellation = default, HttpMessageHandler? transport = null)
    {
        release.Validate();
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "FlameSending-Setup-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            // Auto-redirect is off on the default handler so the loop sees each 3xx response. A
            // caller-supplied transport is used as given and is disposed here too.
            using var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            client.DefaultRequestHeaders.Add("ngrok-skip-browser-warning", "FlameSending");
            var url = release.DownloadUrl;
            for (var i = 0; i <= 5; i++)
            {
                if (!AppRelease.IsHttps(url)) throw new InvalidDataException("HTTPS required.");
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
                if ((int)response.StatusCode is >= 300 and < 400)
                {
                    var location = response.Headers.Location ?? throw new InvalidDataException("Missing redirect.");
                    url = new Uri(new Uri(url), location).AbsoluteUri;
                    continue;
                }
                response.EnsureSuccessStatusCode();
                // A declared length over 512 MiB is refused before reading. The running total
                // below still enforces the cap when the header is absent or understates the size.
                if (response.Content.Headers.ContentLength is > 512L << 20) throw new InvalidDataException("Installer too large.");
                // CreateNew fails if the file already exists. The block closes the stream before
                // VerifyAsync reopens the file for hashing.
                await using (var target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await using var source = await response.Content.ReadAsStreamAsync(cancellation);
                    var buffer = new byte[81920];
                    var total = 0L;
                    int count;
                    while ((count = await source.ReadAsync(buffer.AsMemory(), cancellation)) > 0)
                    {
                        total += count;
                        if (total > 512L << 20) throw new InvalidDataException("Installer too large.");
                        await target.WriteAsync(buffer.AsMemory(0, count), cancellation);
                    }
                }
                if (!await VerifyAsync(file, release.Sha256)) throw new InvalidDataException("SHA256 mismatch. Installer deleted.");
                return file;
            }
            throw new InvalidDataException("Too many redirects.");
        }
        catch
        {
            if (File.Exists(file)) File.Delete(file);
            throw;
        }
    }
}
