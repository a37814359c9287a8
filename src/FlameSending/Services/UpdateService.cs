/*
 * Checks for a newer release and starts its installer. CheckAsync first seeds Release from a
 * per-server JSON cache when none is loaded, then fetches, validates and rewrites the cache. On
 * failure the earlier Release stays and Error gets a localized message. InstallAsync downloads the
 * current Release into a new temporary folder and starts a copied updater helper with the details
 * it needs.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using FlameSending.Shared;

namespace FlameSending.Services;

public sealed class UpdateService(Func<Task<AppRelease>>? fetch=null,string? cachePath=null)
{
    /// <summary>
    /// A null fetch falls back to requesting the version endpoint through the shared account
    /// service.
    /// </summary>
    readonly Func<Task<AppRelease>> fetch= fetch ?? (()=>AccountService.Current.Request<AppRelease>("api/app/version"));
    public AppRelease? Release { get; private set; }
    /// <summary>
    /// With no Release loaded the kind is None, so Required is false.
    /// </summary>
    public UpdateKind Kind => Release?.Check(AppVersion.Current) ?? UpdateKind.None;
    public bool Required => Kind == UpdateKind.Required;
    public string? Error { get; private set; }
    public string DiagnosticHealth { get; private set; } = "UNKNOWN";

    /// <summary>
    /// The default cache is named per ServerIdentity, keeping releases from different servers
    /// apart; cachePath overrides it.
    /// </summary>
    string Cache => cachePath ?? Path.Combine(Log.Folder,"release-" + AccountService.Current.ServerIdentity + ".json");
    public async Task CheckAsync()
    {
        // An unreadable or invalid cache is silently ignored; it only seeds Release when none is
        // in memory, so a failed fetch can still leave a usable release.
        if(Release is null&&File.Exists(Cache))try{var saved=JsonSerializer.Deserialize<AppRelease>(File.ReadAllText(Cache));saved?.Validate();Release=saved;}catch{}
        try
        {
            var next=await fetch();
            // Validation happens before Release is replaced, so a rejected response keeps the
            // previous Release and goes to the catch.
            next.Validate();
            Release=next;
            Error=null;
            // Writing to a temporary file and then moving it means a crash never leaves a partial
            // cache. A cache that cannot be written is ignored, as a cache that cannot be read is.
            try{Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
            File.WriteAllText(Cache+".tmp",JsonSerializer.Serialize(next));
            File.Move(Cache+".tmp",Cache,true);}catch{}
            DiagnosticHealth="PASS";PipelineDiagnostics.Record(DiagnosticComponent.Updater,DiagnosticStage.Initialize,DiagnosticOutcome.Pass);
        }
        catch(Exception ex)
        {
            DiagnosticHealth="FAIL";PipelineDiagnostics.Record(DiagnosticComponent.Updater,DiagnosticStage.Initialize,DiagnosticOutcome.Fail,ex);
            Log.Error(ex);Error=LocalizationService.Current["UI.be8d59b1f2f5"];
        }
    }

    public async Task InstallAsync()
    {
        // Calling this before a successful CheckAsync throws.
        var release=Release ?? throw new InvalidOperationException();
        release.Validate();
        var folder=Path.Combine(Path.GetTempPath(),"FlameSending-update-"+Guid.NewGuid().ToString("N"));
        var installer=await UpdateDownload.FetchAsync(release,folder);
        var helper=Path.Combine(folder,"FlameSending.Updater.exe");
        // The helper runs from the temporary folder, while AppContext.BaseDirectory is passed to
        // it as the install location.
        File.Copy(Path.Combine(AppContext.BaseDirectory,"FlameSending.Updater.exe"),helper);
        var start=new ProcessStartInfo(helper)
        {
            UseShellExecute=false,
            CreateNoWindow=true
        };
        // ArgumentList passes each value as its own argument, so paths containing spaces arrive
        // intact.
        foreach(var arg in new[]{Environment.ProcessId.ToString(),installer,release.Sha256,AppContext.BaseDirectory,Environment.ProcessPath!})
            start.ArgumentList.Add(arg);
        // Success only means the helper started; this process keeps running after the method
        // returns.
        if(Process.Start(start)==null) throw new InvalidOperationException("Cannot start updater.");
    }

    public static UpdateService Current { get; } = new();
}
