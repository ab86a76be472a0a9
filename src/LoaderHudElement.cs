/*
 * Defines the per-tick input and output of a Loader HUD readout and the MonoBehaviour base that
 * turns one into the other. An owner calls Bind once, which adds a LoaderHudText to the same
 * GameObject, then Tick with a LoaderHudContext; Tick calls the subclass's Read only while the
 * element is enabled and the body visible, and hands the result to the view. Fault latches the
 * element off after an exception.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace RoR2LatencyMod
{
    // Everything a HUD element may read in one Update tick.
    public readonly struct LoaderHudContext
    {
        public readonly HUD Hud;
        public readonly CharacterBody Body;
        public readonly float DeltaSeconds;

        public LoaderHudContext(HUD hud, CharacterBody body, float deltaSeconds)
        {
            Hud = hud;
            Body = body;
            DeltaSeconds = deltaSeconds;
        }
    }

    public readonly struct LoaderHudReadout
    {
        public readonly string Label;
        public readonly string Value;
        public readonly Color ValueColor;
        public readonly bool HasValueColor;
        public readonly float FontSizeScale;

        public LoaderHudReadout(string label, string value, Color valueColor = default, bool hasValueColor = false,
            float fontSizeScale = 1f)
        {
            Label = label;
            Value = value;
            ValueColor = valueColor;
            HasValueColor = hasValueColor;
            // A scale of zero or below is stored as 1, so renderers never get a non-positive size
            // factor.
            FontSizeScale = fontSizeScale > 0f ? fontSizeScale : 1f;
        }

        /// <summary>
        /// Null label and value; Tick renders this while the body is hidden.
        /// </summary>
        public static readonly LoaderHudReadout None = new LoaderHudReadout(null, null);
    }

    // One Loader-exclusive readout. Subclasses compute a readout from the per-tick context.
    public abstract class LoaderHudElement : MonoBehaviour
    {
        private LoaderHudText view;

        internal bool Faulted { get; private set; }
        protected LoaderHudConfig Config { get; private set; }

        /// <summary>
        /// Called only while the element is unfaulted, enabled and the body visible.
        /// </summary>
        protected abstract LoaderHudReadout Read(in LoaderHudContext context);

        /// <summary>
        /// Must run before Tick: until view is set, Tick does nothing.
        /// </summary>
        internal void Bind(LoaderHudConfig config)
        {
            Config = config;
            view = gameObject.AddComponent<LoaderHudText>();
            view.Bind(config);
        }

        internal void Tick(in LoaderHudContext context, bool bodyVisible)
        {
            if (Faulted || view == null)
            {
                return;
            }

            // OnHidden runs on every tick while disabled or hidden, not only on the change, so
            // overrides must tolerate repeated calls.
            if (!Config.Enabled.Value)
            {
                OnHidden();
                view.Hide();
                return;
            }

            // Unlike the disabled case, a hidden body does not call view.Hide; the view is handed
            // LoaderHudReadout.None instead.
            if (!bodyVisible)
            {
                OnHidden();
            }

            // One read per element per frame while the body is visible.
            var readout = bodyVisible ? Read(context) : LoaderHudReadout.None;
            view.Render(readout, context.DeltaSeconds);
        }

        // Hook for resetting presentation state (edge triggers, stale caches) between visible spells.
        protected virtual void OnHidden()
        {
        }

        // Circuit breaker: one element throwing disables only itself.
        internal void Fault(System.Exception exception, ManualLogSource log)
        {
            if (Faulted)
            {
                return;
            }

            // Latched once; Tick returns early from then on. Deactivating the GameObject also
            // stops the LoaderHudText that Bind put on it.
            Faulted = true;
            log?.LogWarning($"[LoaderHud] {GetType().Name} 已熔断（只禁用自身，其它 HUD 与补丁继续）：" +
                $"{exception.GetType().Name}: {exception.Message}");
            view?.Hide();
            gameObject.SetActive(false);
        }
    }
}
