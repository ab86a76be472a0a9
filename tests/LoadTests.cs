/*
 * Checks, through the shared Host, that loading the plug-in logs its banner, confirms it is absent
 * from the network mod list and reports all ten skill patches installed. With probe patches, it
 * also checks that SkillPatchInstaller and SkillPatch keep an install failure or a hook exception
 * inside the patch that raised it.
 */
using System.Linq;
using Xunit;

namespace RoR2LatencyMod.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingInstallsAllTenPatchesAndChecksTheNetworkList()
    {
        string[] lines = Host.Lines();
        Assert.Contains(lines, line => line.Contains("RoR2 Latency Mod 0.1.0 (com.brirovel.ror2latency) loaded."));
        Assert.Contains(lines, line => line.Contains("OK: com.brirovel.ror2latency is not in the network mod list."));
        // Single also fails the test if the patch summary line is logged more than once, not only
        // if it is missing.
        string patches = lines.Single(line => line.Contains("[RoR2LatencyMod] patches: "));
        string[] names =
        [
            "LoaderHookPrediction", "LoaderFlyTimeout", "LoaderCrosshair", "LoaderAimLead", "EnforcerFeedback",
            "EnforcerStartLead", "EnforcerDashLength", "EnforcerExitSmoothing", "EnforcerGhostDash", "EnforcerLocalEnd",
        ];
        foreach (string name in names)
        {
            // This is a substring match, so each name only has to appear with "=installed"
            // somewhere in the one summary line; order and separators are not checked.
            Assert.Contains(name + "=installed", patches);
        }
    }
}

public class SkillPatchTests
{
    /// <summary>
    /// Its gate is always true, so ShouldRun depends only on install and trip state. It installs
    /// nothing unless told to fail, and it exposes the protected Guard and ShouldRun so the test
    /// can drive a hook through the trip logic.
    /// </summary>
    private sealed class ProbePatch(string name, bool failInstall, DiagLog diag) : SkillPatch(name, PatchSide.Client, () => true, diag)
    {
        protected override void Install()
        {
            if (failInstall)
            {
                throw new System.InvalidOperationException("boom");
            }
        }

        public bool GuardThenShouldRun(System.Action action)
        {
            Guard(action);
            return ShouldRun();
        }
    }

    // A failing install leaves the others going; an exception in a hook trips only that patch,
    // is logged once, and never reaches the caller.
    [Fact]
    public void FailuresStayInsideTheirOwnPatch()
    {
        var warnings = new System.Collections.Generic.List<string>();
        var diag = new DiagLog(null, warnings.Add, () => 0d);
        var failing = new ProbePatch("Failing", true, diag);
        var working = new ProbePatch("Working", false, diag);
        var lines = new System.Collections.Generic.List<string>();
        new SkillPatchInstaller(lines.Add, () => true, [failing, working]).InstallAll();
        Assert.Equal("failed (InvalidOperationException: boom)", failing.InstallStatus);
        Assert.Equal("installed", working.InstallStatus);
        Assert.Equal(3, lines.Count);
        // A patch whose install failed never runs its hook, even when the guarded action itself
        // succeeds.
        Assert.False(failing.GuardThenShouldRun(() => { }));

        Assert.True(working.GuardThenShouldRun(() => { }));
        Assert.False(working.GuardThenShouldRun(() => throw new System.ArgumentException("bad")));
        // The second exception adds no warning: the patch is already tripped, so the list checked
        // below still holds only the first message.
        Assert.False(working.GuardThenShouldRun(() => throw new System.ArgumentException("again")));
        Assert.True(working.IsTripped);
        Assert.Equal(["Working: tripped, staying vanilla for the rest of the session (ArgumentException: bad)."], warnings);
    }
}
