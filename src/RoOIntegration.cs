/*
 * Adds the mod's settings to the RiskOfOptions menu when that mod is loaded. TryRegister checks
 * the loaded plug-ins for its GUID and only then calls Register. Register walks every entry of the
 * config file, asks TryLabel for a display name and category, and adds a checkbox, slider or
 * colour option according to the entry's type. Entries TryLabel cannot name, and entries of any
 * other type, are skipped and not counted. Any exception from registration becomes a warning, and
 * the rest of the mod keeps running.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RoR2LatencyMod;

/// <summary>
/// Registers every setting with RiskOfOptions, the soft dependency, when it is installed. Only
/// Register touches RiskOfOptions' types, so without it their assembly is never loaded.
/// </summary>
public static class RoOIntegration
{
    /// <summary>
    /// Key looked up in Chainloader.PluginInfos to decide whether RiskOfOptions is loaded.
    /// </summary>
    private const string RiskOfOptionsGuid = "com.rune580.riskofoptions";
    /// <summary>
    /// Entries in this section are named by the HUD rules in TryLabel, and all other sections by
    /// the patch rule.
    /// </summary>
    private const string HudSection = "Loader HUD";

    public static void TryRegister(ManualLogSource log, ConfigFile config)
    {
        if (!Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGuid))
        {
            return;
        }

        try
        {
            // The count covers only options actually added.
            int count = Register(config);
            log.LogInfo($"[RoR2LatencyMod] RiskOfOptions: registered {count} options.");
        }
        catch (Exception exception)
        {
            log.LogWarning($"[RoR2LatencyMod] RiskOfOptions registration skipped ({exception.GetType().Name}: {exception.Message}).");
        }
    }

    /// <summary>
    /// NoInlining keeps the RiskOfOptions references in this method's own compilation, so
    /// TryRegister can be compiled and can return early when the mod is absent.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Register(ConfigFile config)
    {
        // Names use the startup language, like the descriptions written by PatchConfig.Bind.
        LabelLanguage language = LabelLanguageProbe.Startup;
        int count = 0;
        // Entries are visited in the config file's order, which is the order the options are
        // added.
        foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in config)
        {
            if (!TryLabel(pair.Key, language, out string name, out string category))
            {
                continue;
            }

            ConfigEntryBase entry = pair.Value;
            // An entry with no description gets an empty string rather than null.
            string description = entry.Description?.Description ?? string.Empty;
            AcceptableValueBase range = entry.Description?.AcceptableValues;
            switch (entry)
            {
                case ConfigEntry<bool> toggle:
                    ModSettingsManager.AddOption(new CheckBoxOption(toggle,
                        new CheckBoxConfig { name = name, description = description, category = category }));
                    break;
                // A float gets a slider only when it has a float range. For example, a range of
                // 0.5 to 2 gives min 0.5 and max 2. A float with no range falls through to default
                // and is not added.
                case ConfigEntry<float> number when range is AcceptableValueRange<float> floatRange:
                    ModSettingsManager.AddOption(new SliderOption(number,
                        new SliderConfig { name = name, description = description, category = category, min = floatRange.MinValue, max = floatRange.MaxValue }));
                    break;
                case ConfigEntry<Color> color:
                    ModSettingsManager.AddOption(new ColorOption(color,
                        new ColorOptionConfig { name = name, description = description, category = category }));
                    break;
                default:
                    // Covers ints, strings and any other type: continue skips the count.
                    continue;
            }

            count++;
        }

        return count;
    }

    // patch.<Key>.name for the patch sections; hud.option.<setting> with the HUD's display name,
    // which is also its category, for HUD_<Key>_<Setting>.
    private static bool TryLabel(ConfigDefinition definition, LabelLanguage language, out string name, out string category)
    {
        name = null;
        // Patch entries keep their section name as their category.
        category = definition.Section;
        if (definition.Section != HudSection)
        {
            // For example, key Foo in any section other than Loader HUD looks up patch.Foo.name. A
            // key with no label is not added.
            string patchKey = "patch." + definition.Key + ".name";
            if (!LabelTable.All.ContainsKey(patchKey))
            {
                return false;
            }

            name = LabelTable.Get(patchKey, language);
            return true;
        }

        foreach (LoaderHudConfig hud in PatchConfig.LoaderHuds)
        {
            // Only the first HUD whose prefix matches is used, and it decides the result.
            string prefix = "HUD_" + hud.Key + "_";
            if (!definition.Key.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            string setting = definition.Key.Substring(prefix.Length);
            // For example, HUD_SpeedText_TextColor gives the setting TextColor and the label key
            // hud.option.textColor, while HUD_SpeedText_Enabled maps to hud.option.enable.
            string optionKey = "hud.option." + (setting == "Enabled" ? "enable" : char.ToLowerInvariant(setting[0]) + setting.Substring(1));
            if (!LabelTable.All.ContainsKey(optionKey))
            {
                return false;
            }

            // The HUD's display name is both the menu category and the argument formatted into the
            // option name.
            category = hud.DisplayName;
            name = LabelTable.Format(optionKey, language, category);
            return true;
        }

        // A Loader HUD key that matches no configured HUD's prefix gets no option.
        return false;
    }
}
