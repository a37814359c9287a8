/*
 * Delivers text to a target window, either as synthetic Unicode keystrokes or by placing it on the
 * clipboard and sending a paste chord. Both paths recheck that the target is still foreground and
 * that stillAllowed holds before each batch, and both lift held modifier keys around the synthetic
 * input. The clipboard path snapshots the user's clipboard, then schedules a delayed restore. A
 * generation counter and the clipboard sequence number let a newer send or a user copy cancel that
 * restore. InputPrivilegeDiagnostics logs integrity details of this process and the target
 * window's process.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
namespace FlameSending.Services;
public sealed class TextInjectionService
{
 /// <summary>
 /// busy guards against overlapping sends across awaits; clipboardOwned, ownedSequence and original
 /// describe the clipboard contents this service placed and what to put back; generation identifies
 /// the latest scheduled restore.
 /// </summary>
 bool busy,clipboardOwned;IDataObject? original;uint ownedSequence;int generation;Task restoreTask=Task.CompletedTask;
 public TextInjectionService(){Log.Input("TextInjectionService initialized");}
 /// <summary>
 /// Callers can await this to let a pending clipboard restore finish, e.g. before exit.
 /// </summary>
 public Task FlushAsync()=>restoreTask;
 public async Task<bool> SendAsync(string text,Models.Settings settings,nint target,Func<bool>? stillAllowed=null,bool retainClipboard=false)
 {
  if(busy){Log.Input("TextInjection rejected busy");return false;}
  busy=true;
  var dispatched=false;
  try
  {
   InputPrivilegeDiagnostics.Record(target);
   Log.Input($"TextInjection START targetPresent={target!=0} foregroundMatches={Native.GetForegroundWindow()==target} allowed={stillAllowed?.Invoke()??true}");
   // False here means nothing was sent; the finally still records a Failover outcome.
   if(Native.GetForegroundWindow()!=target||stillAllowed?.Invoke()==false)return false;
   if(settings.Mode=="Keyboard Input")
   {
    var held=ReleaseModifiers();
    try
    {
    if(settings.TypingDelay==0)
    {
     // With no delay, text goes out in batches of 512 characters, each as a down and up event. For
     // example 1200 characters give batches of 512, 512 and 176.
     for(var offset=0;offset<text.Length;offset+=512)
     {
      if(Native.GetForegroundWindow()!=target||stillAllowed?.Invoke()==false)return false;
      var chars=new List<Native.INPUT>();
      var slice=text.Substring(offset,Math.Min(512,text.Length-offset));
      foreach(var c in slice){chars.Add(Native.Unicode(c,false));chars.Add(Native.Unicode(c,true));}
      Send(chars);
      // Yielding between batches lets other work run and gives the next foreground check a fresh
      // chance to stop the send.
      await Task.Yield();
     }
    }
    else
    {
     foreach(var c in text)
     {
      if(Native.GetForegroundWindow()!=target||stillAllowed?.Invoke()==false)return false;
      Send(new List<Native.INPUT>{Native.Unicode(c,false),Native.Unicode(c,true)});await Task.Delay(settings.TypingDelay);
     }
    }
    }finally{RestoreModifiers(held);}
   }
   else
   {
    // A snapshot is taken only when the clipboard isn't still holding text from an earlier send.
    // Otherwise the earlier snapshot is kept, so the user's data, not our own text, is what gets
    // restored.
    if(!clipboardOwned||Native.GetClipboardSequenceNumber()!=ownedSequence)
    {
     original=null;
     var data=Clipboard.GetDataObject();
     if(data is not null)
     {
      var copy=new DataObject();
      foreach(var format in data.GetFormats(false))
      {
       try
       {
        var value=data.GetData(format,false);
        // Streams are copied into new MemoryStreams so the snapshot doesn't depend on the live
        // clipboard stream.
        if(value is MemoryStream stream)value=new MemoryStream(stream.ToArray());
        if(value is not null)copy.SetData(format,value);
       }catch{/* A non-exportable placeholder must not block ordinary text restoration. */}
      }
      original=copy;
     }
    }
    Log.Input("Clipboard primary stage=saved");
    Clipboard.SetText(text,TextDataFormat.UnicodeText);
    // The sequence number right after placing the text marks the clipboard as ours; any later
    // change makes it differ.
    ownedSequence=Native.GetClipboardSequenceNumber();clipboardOwned=true;
    Log.Input("Clipboard primary stage=placed");
    // Bumping generation makes any restore still waiting from an earlier send skip itself, leaving
    // this send's restore to put the original back.
    var version=++generation;
    try
    {
     // Returning here still runs the finally below, so a restore is scheduled even though nothing
     // was pasted.
     if(Native.GetForegroundWindow()!=target||stillAllowed?.Invoke()==false)return false;
     var held=ReleaseModifiers();
     // Control down, V down, V up, Control up: the paste shortcut for the text just placed.
     try{Send(new List<Native.INPUT>{Native.Key(0x11,false),Native.Key(0x56,false),Native.Key(0x56,true),Native.Key(0x11,true)});}
     finally{RestoreModifiers(held);}
    }
    finally
    {
     // With retainClipboard the pasted text stays and ownership is dropped, so the next send takes
     // a fresh snapshot.
     if(retainClipboard){clipboardOwned=false;original=null;restoreTask=Task.CompletedTask;}
     else
     {
      Log.Input("Clipboard primary stage=restore-scheduled");
      restoreTask=RestoreClipboardAsync(version);
     }
    }
   }
   dispatched=true;
   Log.Input("TextInjection input-dispatch PASS (destination acceptance not observable)");
   return true;
  }
  catch(Exception ex){PipelineDiagnostics.Record(DiagnosticComponent.TextInjection,DiagnosticStage.Failure,DiagnosticOutcome.Fail,ex);throw;}
  finally
  {
   // Records Pass only when a path ran to the end; early returns and exceptions record Failover.
   PipelineDiagnostics.Record(DiagnosticComponent.TextInjection,DiagnosticStage.DeliveryComplete,dispatched?DiagnosticOutcome.Pass:DiagnosticOutcome.Failover);
   busy=false;
  }
 }
 async Task RestoreClipboardAsync(int version)
 {
  // The delay gives the target time to read the clipboard before the original is put back.
  await Task.Delay(400);
  if(version!=generation)
  {
   Log.Input("Clipboard primary stage=restore-skipped-new-generation");
   return;
  }
  try
  {
   // A matching sequence number means nobody copied since our text was placed; a null snapshot
   // means the clipboard was empty, so it is cleared.
   if(Native.GetClipboardSequenceNumber()==ownedSequence)
   {
    if(original is not null)Clipboard.SetDataObject(original,true);
    else Clipboard.Clear();
    Log.Input("Clipboard primary stage=restored");
   }
   else Log.Input("Clipboard primary stage=restore-skipped-clipboard-changed");
  }
  catch(Exception ex)
  {
   Log.Error(ex);
   Log.Input($"Clipboard primary stage=restore-failed exceptionType={ex.GetType().Name} hresult={ex.HResult}");
  }
  finally
  {
   // Ownership is dropped even when restore fails or is skipped for a clipboard change, so the
   // next send snapshots again.
   clipboardOwned=false;
   original=null;
  }
 }
 /// <summary>Release physical modifiers before typing. Else the focused application receives typed text using stale modifier state.</summary>
 static List<ushort> ReleaseModifiers()
 {
  ushort[] keys={0xA0,0xA1,0xA2,0xA3,0xA4,0xA5,0x5B,0x5C};var held=new List<ushort>();var inputs=new List<Native.INPUT>();
  // A negative GetAsyncKeyState result means the key is down now; only those keys get a synthetic
  // key-up and are returned so RestoreModifiers can press them again.
  foreach(var key in keys)if(Native.GetAsyncKeyState(key)<0){held.Add(key);inputs.Add(Native.Key(key,true));}
  if(inputs.Count>0)Send(inputs);return held;
 }
 static void RestoreModifiers(List<ushort> held)
 {
  var inputs=new List<Native.INPUT>();foreach(var key in held)inputs.Add(Native.Key(key,false));if(inputs.Count>0)Send(inputs);
 }
 static void Send(List<Native.INPUT> inputs)
 {
  var accepted=Native.SendInput((uint)inputs.Count,inputs.ToArray(),Marshal.SizeOf<Native.INPUT>());
  // SendInput reports how many events it inserted; any shortfall is logged with the Win32 error
  // and thrown, and SendAsync records it as Failure before rethrowing.
  if(accepted!=inputs.Count){var error=Marshal.GetLastWin32Error();Log.Input($"SendInput FAIL accepted={accepted} expected={inputs.Count} win32={error}");throw new InvalidOperationException("Windows blocked input. Match the target application's privilege level.");}
 }
}
/// <summary>
/// Logs the integrity level and token flags of this process and of the process owning the target
/// window.
/// </summary>
internal static class InputPrivilegeDiagnostics
{
 [DllImport("kernel32",SetLastError=true)] static extern nint OpenProcess(uint rights,bool inherit,uint pid);[DllImport("kernel32")] static extern bool CloseHandle(nint handle);
 [DllImport("advapi32",SetLastError=true)] static extern bool OpenProcessToken(nint process,uint access,out nint token);
 [DllImport("advapi32",SetLastError=true)] static extern bool GetTokenInformation(nint token,int type,nint data,int length,out int required);
 [DllImport("advapi32")] static extern nint GetSidSubAuthorityCount(nint sid);[DllImport("advapi32")] static extern nint GetSidSubAuthority(nint sid,uint index);
 public static void Record(nint window=0)
 {
  // A zero window or failed lookup leaves target as 0, which is logged as none.
  Native.GetWindowThreadProcessId(window,out var target);Log.Input("Input privileges self="+Integrity((uint)Environment.ProcessId)+" target="+(target==0?"none":Integrity(target)));
  Log.Input("Input token role=self details="+Integrity((uint)Environment.ProcessId,true));
  if(target!=0)Log.Input("Input token role=target details="+Integrity(target,true));
 }
 internal static string Integrity(uint pid,bool details=false)
 {
  // Failures come back as unavailable strings, with the Win32 error when known, instead of
  // exceptions.
  var process=OpenProcess(0x1000,false,pid);nint token=0,buffer=0;
  if(process==0)return "unavailable-"+Marshal.GetLastWin32Error();
  try
  {
   if(!OpenProcessToken(process,0x8,out token))return "unavailable-"+Marshal.GetLastWin32Error();
   // The first call only asks for the needed buffer size; sizes outside 1 to 4096 bytes are
   // refused.
   GetTokenInformation(token,25,0,0,out int length);if(length<=0||length>4096)return "unavailable";
   buffer=Marshal.AllocHGlobal(length);if(!GetTokenInformation(token,25,buffer,length,out _))return "unavailable-"+Marshal.GetLastWin32Error();
   var sid=Marshal.ReadIntPtr(buffer);var count=Marshal.ReadByte(GetSidSubAuthorityCount(sid));if(count==0)return "unavailable";
   var rid=(uint)Marshal.ReadInt32(GetSidSubAuthority(sid,(uint)count-1));
   // The last sub-authority of the label SID is mapped by range, e.g. 0x2000 to 0x2FFF gives
   // medium.
   var level=rid<0x1000?"untrusted":rid<0x2000?"low":rid<0x3000?"medium":rid<0x4000?"high":"system";
   // ReadBoolean reuses the same buffer, reading its first four bytes as the flag.
   if(!details)return level;string ReadBoolean(int type){return GetTokenInformation(token,type,buffer,4,out _)?Marshal.ReadInt32(buffer)==0?"False":"True":"Unknown";}
   return $"{level} rid={rid} uiAccess={ReadBoolean(26)} appContainer={ReadBoolean(29)} elevated={ReadBoolean(20)}";
  }
  catch{return "unavailable";}
  finally{if(buffer!=0)Marshal.FreeHGlobal(buffer);if(token!=0)CloseHandle(token);CloseHandle(process);}
 }
}
