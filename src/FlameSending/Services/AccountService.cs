using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlameSending.Models;
using FlameSending.Shared;

namespace FlameSending.Services;

/// <summary>
/// The account on the server named by ServerSettings.json. A licence from the server counts only
/// when LicenseVerifier accepts it against the configured public key, issuer and this device.
/// </summary>
public sealed class AccountService
{
    /// <summary>The server settings that ship beside the app.</summary>
    internal static ClientServerSettings Server { get; } = LoadServer(Path.Combine(AppContext.BaseDirectory, "ServerSettings.json"));
    public static AccountService Current { get; } = new(Server, Log.Folder);

    readonly ClientServerSettings settings;
    readonly string sessionPath;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    CachedSession session = new();
    AccessStatus? access;

    public AccountService(ClientServerSettings settings, string folder)
    {
        this.settings = settings;
        ServerIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(settings.Url)))[..16];
        sessionPath = Path.Combine(folder, "session-" + ServerIdentity + ".json");
    }

    static ClientServerSettings LoadServer(string path)
    {
        try { return JsonSerializer.Deserialize<ClientServerSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException(); }
        catch (Exception ex) { Log.Error(ex); return new("", ""); }
    }

    static LocalizationService L => LocalizationService.Current;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public event Action? Changed;
    public LicenseClaims? Claims { get; private set; }
    public string? LastError { get; private set; }
    public string ServerUrl => settings.EffectiveUrl;
    /// <summary>Hex digits of the server URL's hash: safe in a file name, one per server.</summary>
    public string ServerIdentity { get; }
    public bool SignedIn => session.Token.Length > 0 && !session.Revoked;
    public bool IsAdmin => SignedIn && Claims?.Role == "Admin";
    bool Licensed => SignedIn && Claims is { } c && LicenseVerifier.AllowsInsertion(c, Now, session.HighestUtc);
    /// <summary>Read inside the keyboard hook: no I/O.</summary>
    public bool CanInsert => Licensed || RcOfflineAccess.Current.HasAccess;
    public bool TrialExpired => Claims is { } c && (c.AccessType == "trial" || c.TrialConsumed) && !CanInsert;

    public string Status
    {
        get
        {
            if (!Licensed && RcOfflineAccess.Current.HasAccess) return L["Offline access is active"];
            if (!SignedIn) return L[session.Revoked ? "Session ended. Sign in again." : "Not signed in"];
            if (Claims is not { } c) return L["Signed in • licence not verified"];
            if (!CanInsert) return L.Format(TrialExpired ? "{0} • trial ended" : "{0} • no active subscription", c.Login);
            return c.Perpetual ? L.Format("{0} • access without expiry", c.Login)
                : L.Format("{0} • access until {1:d}", c.Login, DateTimeOffset.FromUnixTimeSeconds(c.ExpiresAt!.Value).LocalDateTime);
        }
    }

    /// <summary>
    /// Loads the saved session and offline access, then asks the server. Never throws.
    /// </summary>
    public async Task InitializeAsync()
    {
        try { if (File.Exists(sessionPath)) session = JsonSerializer.Deserialize<CachedSession>(File.ReadAllText(sessionPath)) ?? new(); }
        catch (Exception ex) { Log.Error(ex); }
        RcOfflineAccess.Current.Initialize();
        if (SignedIn) Claims = Verify(session.License);
        ObserveClock();
        Changed?.Invoke();
        await RefreshAsync();
    }

    public async Task LoginAsync(string login, string password)
    {
        var reply = await Request<SessionReply>("api/login", new Credentials(login, password, session.DeviceId, Environment.MachineName), false);
        Claims = Verify(reply.License) ?? throw new InvalidOperationException(L["The licence from the server could not be verified."]);
        session = new CachedSession { Token = reply.Token, DeviceId = session.DeviceId, License = reply.License, HighestUtc = Math.Max(session.HighestUtc, Now) };
        access = null; LastError = null;
        Save(); Changed?.Invoke();
    }

    public Task RegisterAsync(string login, string password, string repeat) =>
        Request<JsonElement>("api/register", new Registration(login, password, repeat), false);

    /// <summary>
    /// Signs out on this device even when the server cannot be told; that failure goes to
    /// LastError.
    /// </summary>
    public async Task LogoutAsync()
    {
        try { if (SignedIn) await Request<JsonElement>("api/logout", new { }); LastError = null; }
        catch (Exception ex) { LastError = ex.Message; }
        session = new CachedSession { DeviceId = session.DeviceId, HighestUtc = session.HighestUtc };
        Claims = null; access = null;
        Save(); Changed?.Invoke();
    }

    /// <summary>
    /// Asks the server for the current licence. A failure goes to LastError and the saved licence
    /// stays; 401 ends the session.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!SignedIn) return;
        try
        {
            using var response = await Send("api/access", null, true, null);
            if (response.StatusCode == HttpStatusCode.Unauthorized) { session.Revoked = true; Claims = null; }
            else
            {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(response));
                access = await response.Content.ReadFromJsonAsync<AccessStatus>() ?? throw new InvalidDataException();
                Claims = Verify(access.License) ?? throw new InvalidOperationException(L["The licence from the server could not be verified."]);
                session.License = access.License;
            }
            LastError = null;
        }
        catch (Exception ex) { LastError = ex.Message; }
        Save(); Changed?.Invoke();
    }

    /// <summary>Raises the highest time seen, the floor against a clock set back.</summary>
    public void ObserveClock()
    {
        if (Now <= session.HighestUtc) return;
        session.HighestUtc = Now;
        Save();
    }

    public void OpenPurchase()
    {
        var url = Claims?.PurchaseUrl ?? access?.PurchaseUrl ?? UpdateService.Current.Release?.PurchaseUrl;
        if (url is not null && AppRelease.IsHttps(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// GET without a body, POST with one. A refusal throws with the server's error text; network
    /// failures pass through as they are.
    /// </summary>
    public async Task<T> Request<T>(string path, object? body = null, bool auth = true, HttpMethod? method = null)
    {
        using var response = await Send(path, body, auth, method);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await ErrorText(response));
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    async Task<HttpResponseMessage> Send(string path, object? body, bool auth, HttpMethod? method)
    {
        using var request = new HttpRequestMessage(method ?? (body is null ? HttpMethod.Get : HttpMethod.Post), new Uri(new Uri(ServerUrl.TrimEnd('/') + "/"), path));
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType());
        if (auth && SignedIn) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        return await http.SendAsync(request);
    }

    static async Task<string> ErrorText(HttpResponseMessage response)
    {
        try
        {
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("error", out var error) && error.GetString() is { Length: > 0 } text) return text;
        }
        catch (JsonException) { }
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    LicenseClaims? Verify(SignedLicense? licence)
    {
        try { return licence is null ? null : LicenseVerifier.Verify(licence, settings.PublicKeyPem, settings.Url, session.DeviceId); }
        catch (Exception ex) { Log.Error(ex); return null; }
    }

    void Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(sessionPath)!); File.WriteAllText(sessionPath, JsonSerializer.Serialize(session)); }
        catch (Exception ex) { Log.Error(ex); }
    }
}

/// <summary>
/// Which config.json is in use: the signed-out one, or the signed-in account's own.
/// </summary>
public static class LocalAccountData
{
    static string? Owner => AccountService.Current.Claims?.UserId;
    public static string ConfigPath => PathFor(Log.Folder, Owner);
    /// <summary>True when signed in, the signed-out data exists and the account has none yet.</summary>
    public static bool CanMigrate => CanMigrateTo(Log.Folder, Owner);
    public static void Migrate() => Migrate(Log.Folder, Owner);
    public static void ClaimWithoutMigration() => Claim(Log.Folder, Owner);

    internal static string PathFor(string folder, string? owner) =>
        owner is null ? Path.Combine(folder, "config.json") : Path.Combine(folder, "Accounts", owner, "config.json");

    internal static bool CanMigrateTo(string folder, string? owner) =>
        owner is not null && File.Exists(PathFor(folder, null)) && !File.Exists(PathFor(folder, owner));

    /// <summary>Copies the signed-out data to the account; an existing account file is kept.</summary>
    internal static void Migrate(string folder, string? owner)
    {
        if (!CanMigrateTo(folder, owner)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(folder, owner))!);
        File.Copy(PathFor(folder, null), PathFor(folder, owner), false);
    }

    /// <summary>Gives the account a new configuration of its own, unless it has one.</summary>
    internal static void Claim(string folder, string? owner)
    {
        if (owner is null || File.Exists(PathFor(folder, owner))) return;
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(folder, owner))!);
        File.WriteAllText(PathFor(folder, owner), JsonSerializer.Serialize(new Configuration(), SettingsService.Json));
    }
}
