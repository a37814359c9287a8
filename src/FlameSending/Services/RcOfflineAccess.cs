using System.Text.Json;
using FlameSending.Shared;

namespace FlameSending.Services;

/// <summary>
/// Access without the server: a code is a signed licence for this device ("payload.signature",
/// both Base64), checked by LicenseVerifier against the configured public key like the server's.
/// </summary>
public sealed class RcOfflineAccess(ClientServerSettings settings, string folder)
{
    public static RcOfflineAccess Current { get; } = new(AccountService.Server, Log.Folder);

    sealed record Stored(string DeviceId, string? Code, long HighestUtc);

    readonly string path = Path.Combine(folder, "offline-access.json");
    Stored state = new(Guid.NewGuid().ToString(), null, 0);
    LicenseClaims? claims;

    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string DeviceId => state.DeviceId;
    /// <summary>Read inside the keyboard hook: no I/O.</summary>
    public bool HasAccess => claims is { } c && LicenseVerifier.AllowsInsertion(c, Now, state.HighestUtc);

    /// <summary>Loads this device's id and any activated code; the time floor only rises.</summary>
    public void Initialize()
    {
        try { if (File.Exists(path)) state = JsonSerializer.Deserialize<Stored>(File.ReadAllText(path)) ?? state; }
        catch (Exception ex) { Log.Error(ex); }
        state = state with { HighestUtc = Math.Max(state.HighestUtc, Now) };
        claims = null;
        try { if (state.Code is { } code) claims = Read(code); }
        catch (Exception ex) { Log.Error(ex); }
        Save();
    }

    /// <summary>Throws a readable message unless the code grants access on this device now.</summary>
    public void Validate(string code) => Check(code);

    public void Activate(string code)
    {
        claims = Check(code);
        state = state with { Code = code.Trim() };
        Save();
    }

    LicenseClaims Check(string code)
    {
        var checkedClaims = Read(code);
        return LicenseVerifier.AllowsInsertion(checkedClaims, Now, state.HighestUtc) ? checkedClaims
            : throw new InvalidOperationException(LocalizationService.Current["This access code has expired."]);
    }

    LicenseClaims Read(string code)
    {
        var parts = code.Trim().Split('.');
        try { return LicenseVerifier.Verify(new SignedLicense(parts[0], parts[1]), settings.PublicKeyPem, settings.Url, DeviceId); }
        catch (Exception ex)
        {
            Log.Error(ex);
            throw new InvalidOperationException(LocalizationService.Current["This access code is not valid for this device."]);
        }
    }

    void Save()
    {
        try { Directory.CreateDirectory(folder); File.WriteAllText(path, JsonSerializer.Serialize(state)); }
        catch (Exception ex) { Log.Error(ex); }
    }
}
