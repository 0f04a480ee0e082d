// Stand-in for TextMesh Pro, written for this project: text that counts its characters as TextMesh
// Pro does (rich-text tags left out) and shows only the first maxVisibleCharacters of them.
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Center,
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : Graphic
    {
        private string value = string.Empty;

        public string text
        {
            get => value;
            set => this.value = value ?? string.Empty;
        }

        public int maxVisibleCharacters { get; set; } = 99999;
        public TextAlignmentOptions alignment { get; set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>
        /// Lays the text out again now, so textInfo describes the current text.
        /// </summary>
        public void ForceMeshUpdate() => textInfo.characterCount = WithoutTags(value).Length;

        internal static string WithoutTags(string text) => Regex.Replace(text, "<[^>]*>", string.Empty);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
