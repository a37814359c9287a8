/*
 * Tests for VoiceRuntimePolicy, which turns installer exit codes and runtime probes into a
 * RuntimeRepairOutcome. NormalizeCode reduces only Win32 HRESULTs. Complete combines a code with a
 * probe taken after the installer runs. EnsureAsync sequences detection, installer verification,
 * execution and a second detection through three delegates, so the tests record the order of
 * calls.
 */
using FlameSending.Shared;
using Xunit;

namespace FlameSending.Tests;

public class VoiceRuntimePolicyTests
{
    /// <summary>
    /// A probe of a working runtime; with it, EnsureAsync stops at the first check.
    /// </summary>
    static readonly VoiceRuntimeProbe Healthy = new(true, true, 0, 0, true);
    /// <summary>
    /// A probe of a broken runtime with the bundled version not installed, which leads EnsureAsync
    /// to the install arguments.
    /// </summary>
    static readonly VoiceRuntimeProbe Damaged = new(false, true, 126, 126, false);

    [Fact]
    public void OnlyWin32HResultsAreCut()
    {
        // 0x80070642 carries a Win32 code in its low word, 0x642 = 1602, so it is cut. 0x80004005
        // is not of that kind and passes unchanged, as does a plain exit code such as 3010.
        Assert.Equal(1602, VoiceRuntimePolicy.NormalizeCode(unchecked((int)0x80070642)));
        Assert.Equal(unchecked((int)0x80004005), VoiceRuntimePolicy.NormalizeCode(unchecked((int)0x80004005)));
        Assert.Equal(3010, VoiceRuntimePolicy.NormalizeCode(3010));
    }

    [Theory]
    [InlineData(0, true, RuntimeRepairOutcome.Success)]
    [InlineData(0, false, RuntimeRepairOutcome.Failed)]
    [InlineData(1638, true, RuntimeRepairOutcome.AlreadyPresent)]
    [InlineData(1638, false, RuntimeRepairOutcome.Failed)]
    [InlineData(3010, false, RuntimeRepairOutcome.RebootRequired)]
    [InlineData(1641, true, RuntimeRepairOutcome.RebootRequired)]
    [InlineData(unchecked((int)0x800704C7), false, RuntimeRepairOutcome.Cancelled)]
    [InlineData(5, true, RuntimeRepairOutcome.Failed)]
    public void CompleteMapsExitCodes(int code, bool healthy, RuntimeRepairOutcome outcome)
    {
        // Complete keeps the raw code in the result while mapping its normalized form: 0x800704C7
        // becomes Cancelled. A success or already-present code still fails if the probe afterwards
        // is unhealthy.
        var result = VoiceRuntimePolicy.Complete(code, healthy ? Healthy : Damaged);
        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(code, result.Code);
    }

    [Fact]
    public async Task EnsureChecksBeforeItInstallsAndProbesAfter()
    {
        var steps = new List<string>();
        // The first detection sees an installed bundled version that is damaged, which selects
        // repair. The second detection, after the installer, sees a healthy runtime.
        var probes = new Queue<VoiceRuntimeProbe>([Damaged with { BundledVersionInstalled = true }, Healthy]);
        var result = await VoiceRuntimePolicy.EnsureAsync(
            () => { steps.Add("detect"); return probes.Dequeue(); },
            () => { steps.Add("verify"); return true; },
            arguments => { steps.Add(arguments); return Task.FromResult(0); });
        Assert.Equal(["detect", "verify", VoiceRuntimePolicy.ArgumentsRepair, "detect"], steps);
        Assert.Equal(RuntimeRepairOutcome.Success, result.Outcome);
        Assert.True(result.Usable);
    }

    [Fact]
    public async Task EnsureStopsEarly()
    {
        var ran = false;
        Task<int> Execute(string arguments) { ran = true; return Task.FromResult(0); }
        // The verify delegate throws, so AlreadyPresent also proves that a healthy probe skips
        // verification entirely.
        Assert.Equal(RuntimeRepairOutcome.AlreadyPresent, (await VoiceRuntimePolicy.EnsureAsync(() => Healthy, () => throw new InvalidOperationException(), Execute)).Outcome);
        Assert.Equal(RuntimeRepairOutcome.Unavailable, (await VoiceRuntimePolicy.EnsureAsync(() => VoiceRuntimeProbe.Unknown, () => true, Execute)).Outcome);
        Assert.Equal(RuntimeRepairOutcome.InvalidInstaller, (await VoiceRuntimePolicy.EnsureAsync(() => Damaged, () => false, Execute)).Outcome);
        Assert.False(ran);
        string? arguments = null;
        // Without the bundled version installed, the installer gets the install arguments rather
        // than the repair ones.
        await VoiceRuntimePolicy.EnsureAsync(() => Damaged, () => true, a => { arguments = a; return Task.FromResult(0); });
        Assert.Equal(VoiceRuntimePolicy.ArgumentsInstall, arguments);
    }
}
