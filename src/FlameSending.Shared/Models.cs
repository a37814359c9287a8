/*
 * Verifies signed licenses offline and decides whether they permit insertion. It also models a
 * native voice runtime's health and the policy for repairing it with a bundled installer.
 * EnsureAsync probes the runtime and returns early when it is healthy, not repairable, or the
 * installer fails its check. Otherwise it runs the installer with install or repair arguments,
 * probes again, and passes the exit code and new probe to Complete.
 */
namespace FlameSending.Shared;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>Offline RSASSA-PSS/SHA-256 verification.</summary>
public static class LicenseVerifier{
 /// <summary>
 /// The signature is checked over the raw decoded payload bytes before they are parsed as JSON, so
 /// claims are only ever read from signed data.
 /// </summary>
 public static LicenseClaims Verify(SignedLicense signed,string publicKey,string issuer,string device){using var rsa=RSA.Create();rsa.ImportFromPem(publicKey.AsSpan());var data=Convert.FromBase64String(signed.Payload);
 if(!rsa.VerifyData(data,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("Invalid license signature");
 var c=JsonSerializer.Deserialize<LicenseClaims>(data) ?? throw new CryptographicException();
 if(c.Issuer!=issuer||c.DeviceId!=device||!Guid.TryParse(c.UserId,out _)||!Guid.TryParse(c.SessionId,out _))throw new CryptographicException("License identity mismatch");
 // Perpetual licenses are accepted only for the Admin or Shared roles; every rejection throws
 // CryptographicException rather than returning null.
 if(c.Perpetual&&c.Role is not("Admin"or"Shared"))throw new CryptographicException();return c;}
 /// <summary>
 /// The 120-second slack tolerates small clock skew: with highestSeenUtc 1000, utcNow 880 still
 /// passes but 879 fails. Non-perpetual licenses also need an ExpiresAt later than utcNow.
 /// </summary>
 public static bool AllowsInsertion(LicenseClaims c,long utcNow,long highestSeenUtc)=>c.Enabled&&utcNow+120>=highestSeenUtc&&utcNow+120>=c.IssuedAt&&(c.Perpetual||c.ExpiresAt is{} e&&utcNow<e);
}
public sealed record VoiceRuntimeProbe(bool ComponentsLoaded,bool NativeFileExists,int NativeLoaderError,int ComponentLoaderError,bool Registered){ public bool BundledVersionInstalled{get;init;} public bool Healthy=>ComponentsLoaded&&NativeFileExists&&NativeLoaderError==0;
 /// <summary>
 /// Repair is offered only when the native file exists but both loaders report error 126 or 127.
 /// </summary>
 public bool RepairRequired=>NativeFileExists&&!ComponentsLoaded&&ComponentLoaderError is 126 or 127&&NativeLoaderError is 126 or 127;
 public string Status=>Healthy?"Ready":RepairRequired?"MissingOrDamaged":"Unavailable"; public static VoiceRuntimeProbe Unknown=>new(false,false,0,0,false);}
public enum RuntimeRepairOutcome{NotAttempted,AlreadyPresent,Success,RebootRequired,Cancelled,Failed,InvalidInstaller,Unavailable,LaunchFailed,DownloadFailed,VerificationFailed}
public enum UpdateKind{None,Optional,Required}
/// <summary>
/// HelperExit gives 3010 for a reboot, 0 when usable, 1602 for a cancel, and 1 otherwise.
/// </summary>
public sealed record RuntimeRepairResult(RuntimeRepairOutcome Outcome,int Code,VoiceRuntimeProbe After){public bool RebootRequired=>Outcome==RuntimeRepairOutcome.RebootRequired;public bool Usable=>After.Healthy&&Outcome is RuntimeRepairOutcome.Success or RuntimeRepairOutcome.AlreadyPresent;public int HelperExit=>RebootRequired?3010:Usable?0:Outcome==RuntimeRepairOutcome.Cancelled?1602:1;}
public static class VoiceRuntimePolicy{public const string InstallerSha256="843068991DAAA1F73AD9F6239BCE4D0F6A07A51F18C37EA2A867E9BECA71295C";public const string InstallerVersion="14.51.36247.0";public const string ArgumentsInstall="/install /quiet /norestart";public const string ArgumentsRepair="/repair /quiet /norestart";
 /// <summary>
 /// This strips a 0x8007 high word: 0x80070BC2 becomes 0x0BC2, which is 3010.
 /// </summary>
 public static int NormalizeCode(int code)=>(code&unchecked((int)0xFFFF0000))==unchecked((int)0x80070000)?code&0xFFFF:code;
 /// <summary>
 /// Codes 0 and 1638 succeed only if the second probe is healthy, while Code keeps the raw,
 /// unnormalized value.
 /// </summary>
 public static RuntimeRepairResult Complete(int code,VoiceRuntimeProbe after)=>new(NormalizeCode(code) switch{1641 or 3010=>RuntimeRepairOutcome.RebootRequired,1223 or 1602=>RuntimeRepairOutcome.Cancelled,0 when after.Healthy=>RuntimeRepairOutcome.Success,1638 when after.Healthy=>RuntimeRepairOutcome.AlreadyPresent,_=>RuntimeRepairOutcome.Failed},code,after);
 public static async Task<RuntimeRepairResult> EnsureAsync(Func<VoiceRuntimeProbe> detect,Func<bool> verify,Func<string,Task<int>> execute){var before=detect();if(before.Healthy)return new RuntimeRepairResult(RuntimeRepairOutcome.AlreadyPresent,0,before);if(!before.RepairRequired)return new RuntimeRepairResult(RuntimeRepairOutcome.Unavailable,0,before);if(!verify())return new RuntimeRepairResult(RuntimeRepairOutcome.InvalidInstaller,0,before);return Complete(await execute(before.BundledVersionInstalled?ArgumentsRepair:ArgumentsInstall),detect());}}
