/*
 * Captures the outcome of one voice worker startup attempt as an immutable record and renders it
 * as a plain-text, one-fact-per-line diagnostic report via Format. The positional values come from
 * the caller, and the init-only properties can be set with an object initializer or a with
 * expression.
 */
using System;
using System.IO.Pipes;
using FlameSending.Voice;
namespace FlameSending.Voice;
/// <summary>
/// Format prints the executable and model paths as fixed placeholder text, not from Model. Null
/// AttemptedAt, Exited or ExitCode print as fallback text. Both HRESULTs print as eight uppercase
/// hex digits, so -2147467259 appears as 80004005.
/// </summary>
public sealed record VoiceWorkerSnapshot(string Model,string BackendRequested,bool ExecutableExists,bool ModelExists,long ModelBytes,bool ModelVerified,bool Started,bool PidPresent,bool? Exited,int? ExitCode,bool ReadyReceived,long StartupMs,string Stage,string BackendSelected,string ExceptionType,int HResult,string Reason,string PreviousFailure,string WorkerStage,string WorkerException,int WorkerHResult){public DateTimeOffset? AttemptedAt{get;init;}public string BackendAttempt{get;init;}="unknown";public bool ClientStopRequested{get;init;}public string Format()=>$"Startup attempted UTC: {(AttemptedAt?.ToString("O")??"Not attempted")}\nExecutable exists: {ExecutableExists}\nExecutable path: <APP>/VoiceEngine/FlameSending.Voice.Worker.exe\n" +
$"Model selected: {Model}\nModel path: <DATA>/Voice/Models/<selected-model>.bin\nModel exists: {ModelExists}\nModel bytes: {ModelBytes}\nModel verified: {ModelVerified}\n" +
$"Backend requested: {BackendRequested}\nLast backend attempt: {BackendAttempt}\nBackend selected: {BackendSelected}\nProcess started: {Started}\nPID present: {PidPresent}\nWorker exited: {Exited?.ToString()??"Unknown"}\nExit code: {ExitCode?.ToString()??"Unknown"}\n" +
$"Client cleanup requested: {ClientStopRequested}\nReady handshake received: {ReadyReceived}\nStartup duration ms: {StartupMs}\nLast startup stage: {Stage}\nLast startup exception: {ExceptionType}\nStartup HRESULT: {HResult:X8}\nSafe reason: {Reason}\nPrevious attempt: {PreviousFailure}\n" +
$"Worker internal stage: {WorkerStage}\nWorker internal exception: {WorkerException}\nWorker HRESULT: {WorkerHResult:X8}";
}
