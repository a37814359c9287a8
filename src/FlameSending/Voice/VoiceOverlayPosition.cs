/*
 * Stores a saved overlay's top-left corner in physical pixels and its monitor's device name.
 */
namespace FlameSending.Voice;
public sealed record VoiceOverlayPosition(double X,double Y,string Monitor);
