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
        string patches = lines.Single(line => line.Contains("[RoR2LatencyMod] patches: "));
        string[] names =
        [
            "LoaderHookPrediction", "LoaderFlyTimeout", "LoaderCrosshair", "LoaderAimLead", "EnforcerFeedback",
            "EnforcerStartLead", "EnforcerDashLength", "EnforcerExitSmoothing", "EnforcerGhostDash", "EnforcerLocalEnd",
        ];
        foreach (string name in names)
        {
            Assert.Contains(name + "=installed", patches);
        }
    }
}
