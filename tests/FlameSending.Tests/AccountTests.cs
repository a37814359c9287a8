/*
 * Tests the account client, offline activation codes and the per-account data file against a
 * licence server that runs as a separate process. Through IClassFixture, xUnit starts one
 * LicenceServerFixture for all AccountTests and disposes it, which kills the process, after the
 * last test. Each test works in its own TestSetup.Folder(), so saved sessions, device ids and data
 * files never leak between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using FlameSending.Models;
using FlameSending.Services;
using FlameSending.Shared;
using Xunit;

namespace FlameSending.Tests;

/// <summary>The licence-server stand-in (stubs/LicenceServer), run as its own process.</summary>
public sealed class LicenceServerFixture : IDisposable
{
    readonly Process process;
    public string Url { get; }

    public LicenceServerFixture()
    {
        // The port comes from FreePort, so parallel runs do not need a fixed port.
        Url = $"http://127.0.0.1:{FreePort()}/";
        // The server executable sits next to the test binaries and receives the URL as its only
        // argument. Its output is redirected so the constructor can read it.
        process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "LicenceServer.exe" : "LicenceServer"), Url)
        { RedirectStandardOutput = true })!;
        // This blocks until the server prints its first line, so no test sends a request before
        // the server is listening.
        Assert.StartsWith("Listening", process.StandardOutput.ReadLine());
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port. Disposing the listener at
    /// the end of the method frees it again, so the returned port has nothing listening on it.
    /// </summary>
    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose() { process.Kill(); process.Dispose(); }
}

public class AccountTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>
{
    /// <summary>
    /// The tests compare exception messages and LastError against this exact text, so the client
    /// must pass the server's refusal text through unchanged.
    /// </summary>
    const string Refusal = "This local stand-in refuses every request: no account or licence server is available.";

    [Fact]
    public async Task SignInIsRefusedWithTheServersText()
    {
        // The empty second setting matches the one that
        // OfflineCodesNeedTheConfiguredKeyAndThisDevice leaves unset for its keyless case.
        var account = new AccountService(new ClientServerSettings(server.Url, ""), TestSetup.Folder());
        await account.InitializeAsync();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => account.LoginAsync("user", "secret"));
        Assert.Equal(Refusal, error.Message);
        Assert.Equal(Refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => account.RegisterAsync("user", "a", "a"))).Message);
        Assert.False(account.SignedIn || account.CanInsert || account.IsAdmin || account.TrialExpired);
        // The expected status is looked up in the current catalog, so the assertion holds whatever
        // language is active.
        Assert.Equal(LocalizationService.Current["Not signed in"], account.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RefreshFailureStaysInLastError(bool reachable)
    {
        // The unreachable case uses a fresh free port, where nothing listens, so the request fails
        // at connection time instead of being refused.
        var url = reachable ? server.Url : $"http://127.0.0.1:{LicenceServerFixture.FreePort()}/";
        var folder = TestSetup.Folder();
        var account = new AccountService(new ClientServerSettings(url, ""), folder);
        // The session file name includes ServerIdentity. InitializeAsync therefore finds this
        // saved token and starts signed in.
        File.WriteAllText(Path.Combine(folder, $"session-{account.ServerIdentity}.json"), """{"Token":"saved","DeviceId":"device-1"}""");

        await account.InitializeAsync();
        await account.RefreshAsync();

        // A failed refresh keeps the saved session signed in but grants nothing: CanInsert is
        // false and Claims stays null. The exact refusal text is checked only when the server was
        // reachable.
        Assert.True(account.SignedIn);
        Assert.False(account.CanInsert);
        Assert.Null(account.Claims);
        Assert.NotNull(account.LastError);
        if (reachable) Assert.Equal(Refusal, account.LastError);
        await account.LogoutAsync();
        Assert.False(account.SignedIn);
    }

    [Fact]
    public void OfflineCodesNeedTheConfiguredKeyAndThisDevice()
    {
        // An offline code is the base64 payload and the base64 signature joined by a dot.
        static string Code(LicenseClaims claims) { var signed = LicenseTests.Sign(claims); return signed.Payload + "." + signed.Signature; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With an empty key configured, even a correctly signed, unexpired code for this device is
        // refused, as is text that is not a code at all.
        var shipped = new RcOfflineAccess(new ClientServerSettings(LicenseTests.Issuer, ""), TestSetup.Folder());
        shipped.Initialize();
        var valid = Code(LicenseTests.Claims(shipped.DeviceId, expires: now + 3600) with { IssuedAt = now });
        Assert.Throws<InvalidOperationException>(() => shipped.Validate(valid));
        Assert.Throws<InvalidOperationException>(() => shipped.Validate("not a code"));

        var folder = TestSetup.Folder();
        var keyed = new RcOfflineAccess(new ClientServerSettings(LicenseTests.Issuer, LicenseTests.PublicKey), folder);
        keyed.Initialize();
        // The keyed instance has its own folder and device id, so a code signed for the first
        // instance's device is refused.
        Assert.Throws<InvalidOperationException>(() => keyed.Validate(valid));
        // A code that has already expired is refused, and the refusal leaves HasAccess false.
        Assert.Throws<InvalidOperationException>(() => keyed.Activate(Code(LicenseTests.Claims(keyed.DeviceId, expires: now - 1) with { IssuedAt = now - 60 })));
        Assert.False(keyed.HasAccess);
        keyed.Activate(Code(LicenseTests.Claims(keyed.DeviceId, expires: now + 3600) with { IssuedAt = now }));
        Assert.True(keyed.HasAccess);
        // A new instance on the same folder reports the same device id and keeps access, so
        // activation is stored in that folder.
        var reloaded = new RcOfflineAccess(new ClientServerSettings(LicenseTests.Issuer, LicenseTests.PublicKey), folder);
        reloaded.Initialize();
        Assert.Equal((keyed.DeviceId, true), (reloaded.DeviceId, reloaded.HasAccess));
    }

    [Fact]
    public void LocalDataMigratesOrIsClaimedWithoutOverwriting()
    {
        var folder = TestSetup.Folder();
        string user = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
        // PathFor with a null user is the signed-out data file. Migrating into that same file is
        // not allowed.
        File.WriteAllText(LocalAccountData.PathFor(folder, null), "signed-out data");
        Assert.False(LocalAccountData.CanMigrateTo(folder, null));
        Assert.True(LocalAccountData.CanMigrateTo(folder, user));

        LocalAccountData.Migrate(folder, user);
        Assert.Equal("signed-out data", File.ReadAllText(LocalAccountData.PathFor(folder, user)));
        Assert.False(LocalAccountData.CanMigrateTo(folder, user));
        // Migrate and Claim run again after the signed-out file has changed, and the user's file
        // keeps its first copy, so neither call overwrites an existing account file.
        File.WriteAllText(LocalAccountData.PathFor(folder, null), "changed later");
        LocalAccountData.Migrate(folder, user);
        LocalAccountData.Claim(folder, user);
        Assert.Equal("signed-out data", File.ReadAllText(LocalAccountData.PathFor(folder, user)));

        // Claiming for a second user leaves that user unable to migrate, and their settings file
        // then loads with MigrationState CURRENT.
        LocalAccountData.Claim(folder, other);
        Assert.False(LocalAccountData.CanMigrateTo(folder, other));
        var storage = new SettingsService(LocalAccountData.PathFor(folder, other));
        storage.Load();
        Assert.Equal("CURRENT", storage.MigrationState);
    }
}
