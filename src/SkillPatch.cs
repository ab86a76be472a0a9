using System;

namespace RoR2LatencyMod
{
    /// <summary>
    /// The side of the network a patch acts for.
    /// </summary>
    public enum PatchSide
    {
        Client,
    }

    /// <summary>
    /// Base of every feature patch. A patch is installed once by SkillPatchInstaller, and its
    /// Harmony hooks ask ShouldRun before they act and run their work through Guard, the circuit
    /// breaker: the first exception trips the patch, which then stays vanilla for the rest of the
    /// process.
    /// </summary>
    public abstract class SkillPatch
    {
        /// <summary>
        /// Says whether this process runs the server. Set in Plugin.Awake; while it says true, a
        /// patch that only makes sense on a remote client stands down.
        /// </summary>
        public static Func<bool> IsHostDetector;

        private readonly Func<bool> isEnabled;
        private bool installAttempted;
        private bool installed;

        protected SkillPatch(string name, PatchSide side, Func<bool> isEnabled, DiagLog diag = null,
            LatencyEstimator latency = null)
        {
            Name = name;
            this.isEnabled = isEnabled;
            Diag = diag;
            Latency = latency;
        }

        public string Name { get; }
        public bool IsTripped { get; private set; }
        public string InstallStatus { get; private set; } = "not installed";

        protected DiagLog Diag { get; }
        protected LatencyEstimator Latency { get; }

        /// <summary>
        /// True when the patch only makes sense on a remote client, so it stands down while this
        /// process runs the server.
        /// </summary>
        protected virtual bool RequiresRemoteClient => true;

        /// <summary>
        /// Resolves every member it needs and applies its Harmony patches; it throws when a member
        /// is missing.
        /// </summary>
        protected abstract void Install();

        /// <summary>
        /// Installed, not tripped, switched on now, and not standing down for the host.
        /// </summary>
        protected bool ShouldRun()
        {
            if (!installed || IsTripped || !isEnabled())
            {
                return false;
            }

            return !RequiresRemoteClient || IsHostDetector == null || !IsHostDetector();
        }

        /// <summary>
        /// Runs the action unless the patch has tripped. An exception trips the patch and never
        /// reaches the game.
        /// </summary>
        protected void Guard(Action action)
        {
            if (IsTripped)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception exception)
            {
                Trip($"{exception.GetType().Name}: {exception.Message}");
            }
        }

        /// <summary>
        /// Opens the breaker for good; only the first reason is logged.
        /// </summary>
        protected void Trip(string reason)
        {
            if (IsTripped)
            {
                return;
            }

            IsTripped = true;
            Diag?.Warning($"{Name}: tripped, staying vanilla for the rest of the session ({reason}).");
        }

        /// <summary>
        /// Installs the patch at most once. A patch switched off at startup is not installed, so
        /// turning it on later needs a restart.
        /// </summary>
        internal void InstallOnce()
        {
            if (installAttempted)
            {
                return;
            }

            installAttempted = true;
            if (!isEnabled())
            {
                InstallStatus = "off at startup, not installed (restart to enable)";
                return;
            }

            try
            {
                Install();
                installed = true;
                InstallStatus = "installed";
            }
            catch (Exception exception)
            {
                InstallStatus = $"failed ({exception.GetType().Name}: {exception.Message})";
            }
        }
    }

    /// <summary>
    /// Installs the patches in order; one that fails leaves the others going.
    /// </summary>
    public sealed class SkillPatchInstaller
    {
        private readonly Action<string> log;
        private readonly Func<bool> isServerActive;
        private readonly SkillPatch[] patches;

        public SkillPatchInstaller(Action<string> log, Func<bool> isServerActive, SkillPatch[] patches)
        {
            this.log = log;
            this.isServerActive = isServerActive;
            this.patches = patches;
        }

        public void InstallAll()
        {
            log($"[RoR2LatencyMod] installing {patches.Length} patches (server active at install: {isServerActive()}).");
            foreach (SkillPatch patch in patches)
            {
                patch.InstallOnce();
                log($"[RoR2LatencyMod] {patch.Name}: {patch.InstallStatus}");
            }
        }
    }
}
