// Stand-in for TextMeshPro: text components and font assets holding their settings.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Bottom = 1026 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum FontStyles { Normal = 0 }
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

    // A font asset holds the characters in its atlas; a dynamic one adds those its source font has.
    public class TMP_FontAsset : Object
    {
        public readonly HashSet<char> m_characters = new HashSet<char>();
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();

        public Font sourceFontFile { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;

        /// <summary>
        /// includeFontFeatures is ignored here. TextMeshPro uses it to also add font features, such
        /// as kerning pairs, for the characters it adds.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            var missing = new StringBuilder();
            foreach (char c in characters)
            {
                if (m_characters.Contains(c)) continue;
                if (atlasPopulationMode == AtlasPopulationMode.Dynamic && sourceFontFile != null && sourceFontFile.HasCharacter(c)) m_characters.Add(c);
                else missing.Append(c);
            }
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
