/*
 * Declares enums that label diagnostic events by component, stage and outcome, plus the kinds of
 * bulk action that can be applied to phrases. Each enum only names values and holds no logic.
 */
using System.Text.Json;

namespace FlameSending.Services;

/// <summary>
/// The members get numbers from their order, so inserting or reordering them changes the numeric
/// value of every member after that point.
/// </summary>
public enum DiagnosticComponent { GlobalInput, QuickMessages, PhraseLibrary, Radial, Voice, VoiceWorker, TextInjection, Runtime, Updater, Library, Hotkey, QuickMessage, RadialPalette, App, Shell }
public enum DiagnosticStage { Initialize, StorageLoad, Migration, Save, Autosave, Trigger, OverlayOpen, RecordingStart, TargetCapture, AudioStop, AudioValidation, ModelWait, ModelDownload, ModelVerification, RecognitionStart, RecognitionComplete, DeliveryStart, DeliveryComplete, ClipboardFallback, SendInput, Cancel, Failure, Recovery, Shutdown, BulkImport, PhraseSelection, BulkAction, PhraseCopy, BulkPhraseImport, Clipboard, Target, Start }
public enum DiagnosticOutcome { Started, Pass, Fail, Cancelled, Unknown, Skipped, Info, Failover, Abort, Cancel, Success, Degraded, Warning, Unavailable }

public enum PhraseBulkAction { Move, TagsAdd, TagsRemove, Favorite, Unfavorite, Delete }
