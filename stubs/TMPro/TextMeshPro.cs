// Stand-in for TextMeshPro (TMPro): a text graphic that keeps what it was given, a font asset that
// knows which characters it has glyphs for, and a preferred size measured from the text without
// its rich-text tags.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
    }

    public sealed class TMP_FontAsset : UnityEngine.Object
    {
        private readonly HashSet<char> glyphs;

        // Host side: a font with glyphs for exactly these characters.
        public TMP_FontAsset(string characters)
        {
            glyphs = new HashSet<char>(characters);
        }

        public bool HasCharacters(string text) => text.All(glyphs.Contains);
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : Graphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        // Each character is taken as 0.6 em wide and each line as 1.2 em high.
        public float preferredWidth { get; private set; }
        public float preferredHeight { get; private set; }

        public void ForceMeshUpdate()
        {
            string[] lines = Tags.Replace(text ?? string.Empty, string.Empty).Split('\n');
            preferredWidth = lines.Max(line => line.Length) * fontSize * 0.6f;
            preferredHeight = lines.Length * fontSize * 1.2f;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
