/*
 * Picks the label language from the game's current language name, falling back to the UI culture
 * name, and can also check whether the default TextMeshPro font can draw the Chinese labels. The
 * characters to test are gathered once, from every non-ASCII char in the Chinese text of
 * LabelTable.All. The font result is cached and reused while the default font object stays the
 * same.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;

namespace RoR2LatencyMod
{
    public static class LabelLanguageProbe
    {
        /// <summary>
        /// Built during static initialisation, so LabelTable.All must already be filled when this
        /// class is first used.
        /// </summary>
        private static readonly string CjkSample = BuildCjkSample();
        private static TMP_FontAsset cachedFont;
        private static bool? fontSupportsCjk;

        /// <summary>按当前语言名选择标签语言，不检查字体。</summary>
        public static LabelLanguage Startup
        {
            get { return Resolve(probeFont: false); }
        }

        /// <summary>按当前语言名选择标签语言，并检查默认字体是否能显示中文标签。</summary>
        public static LabelLanguage Current
        {
            get { return Resolve(probeFont: true); }
        }

        private static LabelLanguage Resolve(bool probeFont)
        {
            string name = Language.currentLanguageName;
            if (string.IsNullOrEmpty(name))
            {
                name = System.Globalization.CultureInfo.CurrentUICulture.Name;
            }
            // With probing off, the font is treated as capable, so only the language name decides.
            return LabelTable.Select(name, !probeFont || FontSupportsCjk());
        }

        private static bool FontSupportsCjk()
        {
            try
            {
                TMP_FontAsset font = HGTextMeshProUGUI.defaultLanguageFont;
                if (font == null)
                {
                    // With no font loaded, the font is treated as capable.
                    return true;
                }
                // A different font object forces a new probe.
                if (fontSupportsCjk.HasValue && ReferenceEquals(font, cachedFont))
                {
                    return fontSupportsCjk.Value;
                }
                cachedFont = font;
                fontSupportsCjk = font.HasCharacters(CjkSample);
                return fontSupportsCjk.Value;
            }
            catch
            {
                // An exception from the probe is cached and returned as no CJK support.
                fontSupportsCjk = false;
                return false;
            }
        }

        private static string BuildCjkSample()
        {
            var characters = new HashSet<char>();
            foreach (KeyValuePair<string, LabelText> item in LabelTable.All)
            {
                string text = item.Value.Zh;
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    // Chars of 127 and below are skipped, so ASCII digits, letters and punctuation
                    // in the Chinese labels are never tested against the font.
                    if (c > 127)
                    {
                        characters.Add(c);
                    }
                }
            }
            var array = new char[characters.Count];
            characters.CopyTo(array);
            return new string(array);
        }
    }
}
