/*
 * Converts microphone RMS into a smoothed 0–1 level: Normalize subtracts the noise floor and
 * applies a square root, and Step eases Value toward that target.
 */
namespace FlameSending.Voice;

/// <summary>Maps microphone RMS to stable perceptual UI intensity.</summary>
public sealed class VoiceLevelMeter
{
    public const double NoiseFloor = .006,FullScale=.18,AttackSeconds=.07,ReleaseSeconds=.24;
    public double Value {get;private set;}
    /// <summary>
    /// Example: rms .0495 gives (.0435/.174) = .25, and the square root makes that .5.
    /// </summary>
    public static double Normalize(double rms)=>!double.IsFinite(rms)||rms<=NoiseFloor?0:Math.Sqrt(Math.Clamp((rms-NoiseFloor)/(FullScale-NoiseFloor),0,1));
    public double Step(double rms,double elapsedSeconds)
    {
        var target=Normalize(rms);var tau=target>Value?AttackSeconds:ReleaseSeconds;var alpha=1-Math.Exp(-Math.Clamp(elapsedSeconds,0,1)/tau);
        Value=Math.Clamp(Value+(target-Value)*alpha,0,1);return Value;
    }
    public void Reset()=>Value=0;
}
