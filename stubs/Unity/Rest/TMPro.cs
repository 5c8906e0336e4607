// Stand-in for TextMesh Pro: text components as plain data (text, font, size, colour, layout
// options) with a plain width estimate. Nothing is drawn.
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Center = 514,
        Bottom = 1026,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Average glyph advance as a share of the font size, for the width estimate.
        const float Advance = 0.5f;

        [SerializeField] string m_text = "";
        [SerializeField] Material m_sharedMaterial;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public float lineSpacing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;

        public string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        // The font's own material unless one was set.
        public Material fontSharedMaterial
        {
            get => m_sharedMaterial != null ? m_sharedMaterial : font != null ? font.material : null;
            set => m_sharedMaterial = value;
        }

        // Longest line (rich text tags left out) times an average glyph width at this font size.
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in Visible().Split('\n'))
                    if (line.Length > longest) longest = line.Length;
                return longest * fontSize * Advance;
            }
        }

        // The text without its rich text tags.
        string Visible()
        {
            if (!richText) return m_text;
            var sb = new StringBuilder();
            bool inTag = false;
            foreach (char c in m_text)
            {
                if (c == '<') inTag = true;
                else if (c == '>' && inTag) inTag = false;
                else if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }
    }

    // 3D text in the world, drawn by a mesh renderer.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }

    // Text on a UI canvas.
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public TMP_Text textComponent;
        public string text = "";
    }
}
