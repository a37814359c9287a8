/*
 * Collects pipeline diagnostics for the running process into one lock-guarded in-memory store and
 * renders them as a text report. Record, Observe, BulkImport and LibraryEvent each turn their
 * input into a PipelineEvent and pass it to Add. Add appends the event to a recent-event queue,
 * keeps the last failure per component and tracks the stages of the current voice trace. Snapshot,
 * VoiceSnapshot, Status and Format read that state back. Each event carries the operation id set
 * by Enter, which flows through async calls as an ambient value.
 */
using System.Diagnostics; using System.Text.RegularExpressions; namespace FlameSending.Services;
public sealed record PipelineEvent(DateTimeOffset Utc,string Trace,DiagnosticComponent Component,DiagnosticStage Stage,DiagnosticOutcome Outcome,string ExceptionType,int HResult,int Win32,string Metadata){public string SafeReason{get;init;}="stage-failed";}
public static class PipelineDiagnostics
{
 static readonly object gate=new();
 /// <summary>
 /// Holds at most 150 events, oldest first; Add trims the oldest beyond that.
 /// </summary>
 static readonly Queue<PipelineEvent> recent=new();
 /// <summary>
 /// Keeps only the newest Fail event for each component, so an earlier failure is overwritten.
 /// </summary>
 static readonly Dictionary<DiagnosticComponent,PipelineEvent> errors=new();
 /// <summary>
 /// Holds the stages of one voice trace only, keyed by stage, so a repeated stage keeps its latest
 /// event.
 /// </summary>
 static readonly Dictionary<DiagnosticStage,PipelineEvent> voiceStages=new();
 static string voiceTrace="none";
 /// <summary>
 /// Because this is AsyncLocal, an id set by Enter follows awaited continuations, and changes made
 /// inside an async call do not leak back to its caller.
 /// </summary>
 static readonly AsyncLocal<string?> operation=new();
 /// <summary>
 /// The "N" format gives 32 lowercase hex digits with no dashes, and the first 12 pass the pattern
 /// Enter checks.
 /// </summary>
 public static string NewId()=>Guid.NewGuid().ToString("N")[..12];
 public static string CurrentId=>operation.Value??"none";
 /// <summary>
 /// Any id that is not exactly 12 lowercase hex characters is stored as "none". Disposing the
 /// returned scope restores the previous id, so nested scopes unwind in order.
 /// </summary>
 public static IDisposable Enter(string id)
 { var previous=operation.Value;operation.Value=Regex.IsMatch(id,"\\A[a-f0-9]{12}\\z")?id:"none";return new Scope(()=>operation.Value=previous); }

 /// <summary>
 /// Calls to this method are kept only where SHUFLOW_RC_OFFLINE is defined. Undefined enum values
 /// are ignored, type names that fail the pattern become "Exception", and the empty catch means
 /// recording never throws to the caller.
 /// </summary>
 [Conditional("SHUFLOW_RC_OFFLINE")]
 public static void Record(DiagnosticComponent component,DiagnosticStage stage,DiagnosticOutcome outcome,Exception? error=null,int win32=0)
 { try{ if(!Enum.IsDefined(component)||!Enum.IsDefined(stage)||!Enum.IsDefined(outcome)) return;var type=error?.GetType().Name??"none";if(!Regex.IsMatch(type,"\\A[A-Za-z0-9]{1,90}\\z"))type="Exception";
 // The exception message chooses a fixed reason only on an exact match. For example, a message of
 // "silence" gives "no-speech", and any other text gives "access-denied" or "stage-failed". The
 // message itself is never stored.
 string reason=error?.Message switch{"short"=>"recording-too-short","silence"=>"no-speech","clipped"=>"audio-clipped","model"=>"model-missing-or-damaged","engine"=>"worker-unavailable","microphone"=>"microphone-unavailable",_=>error is UnauthorizedAccessException?"access-denied":"stage-failed"};
 // Metadata is left empty here, and that is what lets Voice events from this path enter the voice
 // stage map in Add.
 Add(new(DateTimeOffset.UtcNow,CurrentId,component,stage,outcome,type,error?.HResult??0,win32,string.Empty){SafeReason=reason}); }catch{} }

 public static void BulkImport(PhraseImportPlan plan,int created,long durationMs,DiagnosticOutcome outcome,Exception? error=null)
 { var type=error?.GetType().Name??"none";if(!Regex.IsMatch(type,"\\A[A-Za-z0-9]{1,90}\\z"))type="Exception";var reason=error is UnauthorizedAccessException?"access-denied":error is System.IO.IOException?"storage-write-failed":"bulk-import-failed";
 // A null plan reports zero for every count, and a negative duration is clamped to 0.
 Add(new(DateTimeOffset.UtcNow,CurrentId,DiagnosticComponent.Library,DiagnosticStage.BulkPhraseImport,outcome,type,error?.HResult??0,0,$"stage=bulk-import inputLines={plan?.InputLines??0} parsed={plan?.Parsed??0} emptySkipped={plan?.EmptySkipped??0} duplicatesFound={plan?.DuplicatesFound??0} duplicatesSkipped={plan?.DuplicatesSkipped??0} created={created} save={outcome} durationMs={Math.Max(0L,durationMs)}"){SafeReason=reason});
 }
 /// <summary>
 /// Events for any stage other than the three listed are dropped without a record.
 /// </summary>
 public static void LibraryEvent(DiagnosticStage stage,int count,PhraseBulkAction? action=null,DiagnosticOutcome outcome=DiagnosticOutcome.Pass,Exception? error=null,long durationMs=0)
 { if(stage is not (DiagnosticStage.PhraseSelection or DiagnosticStage.PhraseCopy or DiagnosticStage.BulkAction)) return;var type=error?.GetType().Name??"none";if(!Regex.IsMatch(type,"\\A[A-Za-z0-9]{1,90}\\z"))type="Exception";var component=stage switch{DiagnosticStage.PhraseSelection=>"PhraseSelection",DiagnosticStage.BulkAction=>"PhraseBulkAction",_=>"PhraseCopy"};var reason=error is UnauthorizedAccessException?"access-denied":error is System.IO.IOException?"storage-write-failed":stage==DiagnosticStage.PhraseCopy?"clipboard-unavailable":"bulk-action-failed";
 Add(new(DateTimeOffset.UtcNow,CurrentId,DiagnosticComponent.Library,stage,outcome,type,error?.HResult??0,0,$"{component} stage={(stage==DiagnosticStage.BulkAction?"bulk-action":stage==DiagnosticStage.PhraseCopy?"copy":"selection")} selectedCount={Math.Max(0,count)} count={Math.Max(0,count)} action={(action.HasValue?PhraseBulkActions.Name(action.Value):"none")} result={outcome.ToString().ToUpperInvariant()} durationMs={Math.Max(0L,durationMs)}"){SafeReason=reason});
 }
 /// <summary>
 /// A Voice event with a real trace and no metadata that starts a recording under a new trace
 /// clears the map and switches to that trace. Other Voice events are kept only when their trace
 /// matches the current one.
 /// </summary>
 static void Add(PipelineEvent e){lock(gate){recent.Enqueue(e);if(e.Outcome==DiagnosticOutcome.Fail)errors[e.Component]=e;if(e.Component==DiagnosticComponent.Voice&&e.Trace!="none"&&e.Metadata.Length==0){if(e.Stage==DiagnosticStage.RecordingStart&&voiceTrace!=e.Trace){voiceStages.Clear();voiceTrace=e.Trace;} if(voiceTrace==e.Trace)voiceStages[e.Stage]=e;}while(recent.Count>150)recent.Dequeue();}}
 /// <summary>
 /// Orders events by timestamp, not by stage order.
 /// </summary>
 public static PipelineEvent[] VoiceSnapshot(){lock(gate)return voiceStages.Values.OrderBy(e=>e.Utc).ToArray();}
 /// <summary>
 /// The event is dropped when SafeEvent rejects the timestamped line. The checks run in order and
 /// the first match wins. For example, "SendInput dispatched=False win32=5" gives App, SendInput,
 /// Fail and Win32=5.
 /// </summary>
 [Conditional("SHUFLOW_RC_OFFLINE")]
 public static void Observe(string metadata)
 { try{var stamped=DateTimeOffset.UtcNow;if(RcDiagnosticReport.SafeEvent(stamped.ToString("O")+" "+metadata)is null)return; var component=metadata.StartsWith("GlobalHook",StringComparison.Ordinal)||metadata.StartsWith("Input ",StringComparison.Ordinal)?DiagnosticComponent.Hotkey:metadata.StartsWith("QuickMessage",StringComparison.Ordinal)?DiagnosticComponent.QuickMessage:metadata.StartsWith("Radial",StringComparison.Ordinal)?DiagnosticComponent.RadialPalette:metadata.StartsWith("Voice",StringComparison.Ordinal)?DiagnosticComponent.Voice:DiagnosticComponent.App; var stage=metadata.Contains("clipboard fallback",StringComparison.Ordinal)?DiagnosticStage.Clipboard:metadata.Contains("target capture",StringComparison.Ordinal)?DiagnosticStage.Target:metadata.StartsWith("SendInput",StringComparison.Ordinal)?DiagnosticStage.SendInput:metadata.Contains("overlay opening",StringComparison.Ordinal)?DiagnosticStage.OverlayOpen:metadata.Contains("trigger",StringComparison.Ordinal)||metadata.Contains("matched",StringComparison.Ordinal)?DiagnosticStage.Trigger:DiagnosticStage.Start; var outcome=metadata.Contains("autoInsert=False",StringComparison.Ordinal)?DiagnosticOutcome.Skipped:metadata.Contains("FAIL",StringComparison.Ordinal)||metadata.Contains("completed=False",StringComparison.Ordinal)||metadata.Contains("dispatched=False",StringComparison.Ordinal)||metadata.Contains("rejected busy",StringComparison.Ordinal)?DiagnosticOutcome.Fail:metadata.Contains("PASS",StringComparison.Ordinal)||metadata.Contains("completed=True",StringComparison.Ordinal)||metadata.Contains("dispatched=True",StringComparison.Ordinal)||metadata.StartsWith("QuickMessage matched",StringComparison.Ordinal)||metadata=="Radial trigger accepted"?DiagnosticOutcome.Pass:DiagnosticOutcome.Info; var m=Regex.Match(metadata,"(?:win32|lastError)=(-?[0-9]+)"); Add(new(stamped,CurrentId,component,stage,outcome,"none",0,m.Success&&int.TryParse(m.Groups[1].Value,out var w)?w:0,metadata)); }catch{} }
 public static PipelineEvent[] Snapshot(){lock(gate)return recent.ToArray();}
 /// <summary>
 /// Uses the last matching event, so a later Pass replaces an earlier Fail. Info and Skipped give
 /// the unobserved text.
 /// </summary>
 public static string Status(PipelineEvent[] events,DiagnosticComponent component,DiagnosticStage stage,string unobserved="NOT OBSERVED")=>events.LastOrDefault(e=>e.Component==component&&e.Stage==stage)?.Outcome switch{DiagnosticOutcome.Pass=>"PASS",DiagnosticOutcome.Fail=>"FAIL",_=>unobserved};
 /// <summary>
 /// Only the error map is copied under the lock. The events array is printed as given, so callers
 /// normally pass Snapshot().
 /// </summary>
 public static string Format(PipelineEvent[] events){Dictionary<DiagnosticComponent,PipelineEvent> snapshot;lock(gate)snapshot=new(errors);var text=new System.Text.StringBuilder("COMPONENT ERRORS (safe fixed stages; no exception messages)\n");foreach(var component in Enum.GetValues<DiagnosticComponent>()){snapshot.TryGetValue(component,out var error);text.AppendLine(error is null?$"{component} Last Error: NOT OBSERVED":$"{component} Last Error: {error.Utc:O} trace={error.Trace} stage={error.Stage} exception={error.ExceptionType} HRESULT={error.HResult} Win32={error.Win32} reason={error.SafeReason}");}text.AppendLine("\nRECENT STRUCTURED EVENTS (up to 150; current process; operation trace)");foreach(var e in events)text.AppendLine($"{e.Utc:O} trace={e.Trace} component={e.Component} stage={e.Stage} outcome={e.Outcome} exception={e.ExceptionType} HRESULT={e.HResult} Win32={e.Win32}"+(e.Metadata.Length>0?" "+e.Metadata:""));return text.ToString();}
 /// <summary>
 /// Runs the restore action each time Dispose is called.
 /// </summary>
 sealed class Scope:IDisposable{Action finish;public Scope(Action f)=>finish=f;public void Dispose()=>finish();}
}
