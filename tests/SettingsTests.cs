/*
 * Tests that the plugin's settings are written to and read back from the config file, that they
 * are registered with RiskOfOptions only when that plugin is loaded, that labels are English or
 * Chinese depending on the game language and the font's glyphs, and that diagnostic logging is
 * throttled per key. Several tests change shared static state: the game language, the default
 * font, the current cultures, the bound PatchConfig and the chainloader's plugin list. Each test
 * restores that state in a finally block, so later tests still see the host's setup.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using Xunit;

namespace RoR2LatencyMod.Tests;

public class SettingsTests
{
    // J1: loading wrote every bound setting under its section, with its English description and default.
    [Fact]
    public void LoadingWritesEverySettingWithItsDescriptionAndDefault()
    {
        ConfigFile config = Host.Plugin.Config;
        string text = File.ReadAllText(Host.ConfigPath);
        // At least 83 entries must exist; the RiskOfOptions test below expects exactly 83
        // registered options.
        Assert.True(config.Count() >= 83);
        foreach (var (definition, entry) in config)
        {
            // The key is searched only after its section header, and with a leading newline so it
            // must start a line. The description is searched backwards from the key, so it is the
            // nearest description above that key.
            int section = text.IndexOf("[" + definition.Section + "]", StringComparison.Ordinal);
            int key = text.IndexOf("\n" + definition.Key + " = ", section, StringComparison.Ordinal);
            int description = text.LastIndexOf("## " + entry.Description.Description + "\n", key, StringComparison.Ordinal);
            Assert.True(section >= 0 && key > section && description > section, definition.Key);
        }

        // The whole block must be present in order: the English description line, then the type
        // line, then the default of 1.
        Assert.Contains("## " + LabelTable.Get("patch.AimLeadStrength.desc", LabelLanguage.English) + "\n# Setting type: Single\n# Default value: 1\n", text);
        Assert.Contains("# Default value: FFF0D9FF\n", text);
        Assert.True(PatchConfig.HudGrappleDuration.Enabled.Value);
    }

    // The next load reads the edited file: values as edited, out-of-range values clamped, Chinese
    // descriptions for a Chinese game, and a patch switched off at startup left uninstalled.
    [Fact]
    public void TheNextLoadReadsEditedValuesInTheGamesLanguage()
    {
        string path = Path.Combine(Host.Root, "next", "edited.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // AimLeadStrength 9 is out of range and must load clamped to 3. FlyTimeoutMargin 0.3 is
        // kept as written. LoaderAimLead false switches that patch off.
        File.WriteAllText(path, "[Loader]\nLoaderAimLead = false\nAimLeadStrength = 9\nFlyTimeoutMargin = 0.3\n");
        string language = Language.currentLanguageName;
        try
        {
            // The language is changed before Bind, because Bind chooses the description language
            // when it writes the file.
            Language.currentLanguageName = "zh-CN";
            PatchConfig.Bind(new ConfigFile(path, false));
            Assert.Equal(3f, PatchConfig.AimLeadStrength.Value);
            Assert.Equal(0.3f, PatchConfig.FlyTimeoutMargin.Value);
            // AimLeadMaxSeconds is absent from the edited file, yet Bind writes it back with its
            // Chinese description.
            Assert.Contains("## " + LabelTable.Get("patch.AimLeadMaxSeconds.desc", LabelLanguage.Chinese) + "\n", File.ReadAllText(path));

            var patch = new LoaderAimLeadPatch(PatchConfig.Toggle(PatchConfig.LoaderAimLead), PatchConfig.Read(PatchConfig.AimLeadStrength),
                PatchConfig.Read(PatchConfig.AimLeadMaxSeconds));
            string logged = null;
            // The logger keeps only the first line, through ??=. The second argument returns
            // false, and that first line must report it as "server active at install: False".
            new SkillPatchInstaller(line => logged ??= line, () => false, [patch]).InstallAll();
            Assert.StartsWith("off at startup", patch.InstallStatus);
            Assert.Contains("server active at install: False", logged);

            // Read returns a delegate that reads the live entry, so a value set after the delegate
            // was made is still seen.
            Func<float> strength = PatchConfig.Read(PatchConfig.AimLeadStrength);
            PatchConfig.AimLeadStrength.Value = 0.5f;
            Assert.Equal(0.5f, strength());
        }
        finally
        {
            Language.currentLanguageName = language;
            // Rebinding to the host's config restores the static entries that other tests read.
            PatchConfig.Bind(Host.Plugin.Config);
        }
    }

    // J2: at game load every setting was registered with RiskOfOptions under its label name.
    [Fact]
    public void GameLoadRegistersEverySettingWithRiskOfOptions()
    {
        _ = Host.Plugin;
        // Options are filtered by config file, so options registered by other plugins are not
        // counted.
        var options = ModSettingsManager.Options.Where(option => option.Entry.ConfigFile == Host.Plugin.Config).ToList();
        Assert.Equal(83, options.Count);
        BaseOption prediction = options.Single(option => option.Entry.Definition.Key == "LoaderHookPrediction");
        Assert.IsType<CheckBoxOption>(prediction);
        Assert.Equal(("Hook local prediction", "Loader"), (prediction.Config.name, prediction.Config.category));
        var margin = (SliderConfig)options.Single(option => option.Entry.Definition.Key == "FlyTimeoutMargin").Config;
        Assert.Equal((0f, 4f), (margin.min, margin.max));
        BaseOption color = options.Single(option => option.Entry.Definition.Key == "HUD_SpeedText_Color");
        Assert.IsType<ColorOption>(color);
        Assert.Equal(("Speed text: Color", "Speed text"), (color.Config.name, color.Config.category));
    }

    // Without RiskOfOptions nothing is registered and nothing fails.
    [Fact]
    public void WithoutRiskOfOptionsNothingIsRegistered()
    {
        _ = Host.Plugin;
        int before = ModSettingsManager.Options.Count;
        // Removing the RiskOfOptions GUID from the plugin list makes TryRegister treat it as
        // absent. The entry is put back in finally.
        Chainloader.PluginInfos.Remove("com.rune580.riskofoptions", out var info);
        try
        {
            RoOIntegration.TryRegister(BepInEx.Logging.Logger.CreateLogSource("test"), Host.Plugin.Config);
            Assert.Equal(before, ModSettingsManager.Options.Count);
        }
        finally
        {
            Chainloader.PluginInfos["com.rune580.riskofoptions"] = info;
        }
    }

    [Theory]
    [InlineData("zh-CN", true, LabelLanguage.Chinese)]
    [InlineData("ZH-tw", true, LabelLanguage.Chinese)]
    [InlineData("zh", false, LabelLanguage.English)]
    [InlineData("en", true, LabelLanguage.English)]
    [InlineData("xzh", true, LabelLanguage.English)]
    [InlineData("", true, LabelLanguage.English)]
    [InlineData(null, true, LabelLanguage.English)]
    public void SelectNeedsAChineseCodeAndAFontWithTheGlyphs(string code, bool fontSupportsCjk, LabelLanguage expected)
    {
        // Chinese needs both a code starting with "zh", matched regardless of case, and a font
        // that supports CJK. So "zh" without CJK support, "xzh", an empty code and null all give
        // English.
        Assert.Equal(expected, LabelTable.Select(code, fontSupportsCjk));
    }

    [Fact]
    public void FormatUsesTheInvariantCultureAndFailsOnMissingArgumentsOrKeys()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            // German formatting would use a decimal comma, so getting "0.500" shows the invariant
            // culture is used. The value 24.4 appears as "24".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.EndsWith("default 0.500).", LabelTable.Format("hud.desc.anchorX", LabelLanguage.English, "Speed text", 0.5f));
            Assert.EndsWith("default 24).", LabelTable.Format("hud.desc.fontSize", LabelLanguage.English, "Speed text", 24.4f));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // A format string that is left one argument short throws rather than printing a
        // placeholder. An unknown key throws instead of falling back.
        Assert.Throws<FormatException>(() => LabelTable.Format("hud.desc.anchorX", LabelLanguage.English, "Speed text"));
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => LabelTable.Get("hud.label.missing", LabelLanguage.English));
    }

    // Current uses Chinese only when the default font has every glyph of the Chinese labels; a font
    // swap is probed again, and an empty game language falls back to the OS culture.
    [Fact]
    public void ChineseLabelsNeedTheDefaultFontToHaveTheirGlyphs()
    {
        // The font is built from the text of every Chinese label, so it holds every glyph they
        // need.
        string chinese = string.Concat(LabelTable.All.Values.Select(text => text.Zh));
        string language = Language.currentLanguageName;
        TMP_FontAsset font = HGTextMeshProUGUI.defaultLanguageFont;
        CultureInfo uiCulture = CultureInfo.CurrentUICulture;
        try
        {
            Language.currentLanguageName = "zh-CN";
            HGTextMeshProUGUI.defaultLanguageFont = new TMP_FontAsset(chinese);
            Assert.Equal(LabelLanguage.Chinese, LabelLanguageProbe.Current);
            // Removing a single character makes Current English. Startup stays Chinese, so it does
            // not react to this font swap.
            HGTextMeshProUGUI.defaultLanguageFont = new TMP_FontAsset(chinese.Replace("钩", string.Empty));
            Assert.Equal(LabelLanguage.English, LabelLanguageProbe.Current);
            Assert.Equal(LabelLanguage.Chinese, LabelLanguageProbe.Startup);
            HGTextMeshProUGUI.defaultLanguageFont = null;
            // With no default font set, Current does not reject Chinese.
            Assert.Equal(LabelLanguage.Chinese, LabelLanguageProbe.Current);

            // An empty game language makes Startup fall back to the OS UI culture: zh-TW gives
            // Chinese and fr-FR gives English.
            Language.currentLanguageName = string.Empty;
            CultureInfo.CurrentUICulture = new CultureInfo("zh-TW");
            Assert.Equal(LabelLanguage.Chinese, LabelLanguageProbe.Startup);
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal(LabelLanguage.English, LabelLanguageProbe.Startup);
        }
        finally
        {
            Language.currentLanguageName = language;
            HGTextMeshProUGUI.defaultLanguageFont = font;
            CultureInfo.CurrentUICulture = uiCulture;
        }
    }

    // The window runs from the last emitted call per key; suppressed calls do not extend it.
    [Fact]
    public void ThrottledEmitsOncePerWindowPerKey()
    {
        double now = 0;
        var lines = new System.Collections.Generic.List<string>();
        // The window is 1.0, measured on the clock that returns now.
        var log = new DiagLog(lines.Add, null, () => now, 1.0);
        // Trace for key "a". It is emitted at 0. It is suppressed at 0.6 and 0.99. It is emitted
        // at 1.2, since 1.2 - 0 ≥ 1. At 2.1 it is suppressed, because the window runs from 1.2 and
        // not from 0.99. It is emitted at 2.2. Each "b" key is used only once, so all six "b"
        // lines appear.
        foreach (double time in new[] { 0.0, 0.6, 0.99, 1.2, 2.1, 2.2 })
        {
            now = time;
            log.Throttled("a", "a@" + time.ToString(CultureInfo.InvariantCulture));
            log.Throttled("b" + time.ToString(CultureInfo.InvariantCulture), "b");
        }

        Assert.Equal(["a@0", "a@1.2", "a@2.2"], lines.Where(line => line.StartsWith("a")));
        Assert.Equal(6, lines.Count(line => line == "b"));
        // A negative window turns throttling off, so both identical calls are emitted.
        var unthrottled = new DiagLog(lines.Add, null, () => now, -1.0);
        unthrottled.Throttled("c", "c");
        unthrottled.Throttled("c", "c");
        Assert.Equal(2, lines.Count(line => line == "c"));
        // A null key is rejected.
        Assert.Throws<ArgumentNullException>(() => log.Throttled(null, "x"));
    }
}
