// Stand-in for RiskOfOptions, the in-game options menu mod: the option and config types of its
// public API, and a settings manager that records every option added, in order.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        private static readonly List<BaseOption> Added = new List<BaseOption>();

        // What has been registered, for the host's menu.
        public static IReadOnlyList<BaseOption> Options => Added;

        /// <summary>
        /// Only records the option. RiskOfOptions itself also ties it to the calling mod and builds
        /// its entry in the in-game options menu.
        /// </summary>
        public static void AddOption(BaseOption option) => Added.Add(option);
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class BaseOptionConfig
    {
        public string name;
        public string description;
        public string category;
    }

    public sealed class CheckBoxConfig : BaseOptionConfig
    {
    }

    public sealed class SliderConfig : BaseOptionConfig
    {
        public float min;
        public float max;
    }

    public sealed class ColorOptionConfig : BaseOptionConfig
    {
    }
}

namespace RiskOfOptions.Options
{
    using RiskOfOptions.OptionConfigs;

    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            Config = config;
        }

        public ConfigEntryBase Entry { get; }
        public BaseOptionConfig Config { get; }
    }

    public sealed class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config)
        {
        }
    }

    public sealed class SliderOption : BaseOption
    {
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config)
        {
        }
    }

    public sealed class ColorOption : BaseOption
    {
        public ColorOption(ConfigEntry<Color> configEntry, ColorOptionConfig config) : base(configEntry, config)
        {
        }
    }
}
