// Plain stand-in for the Unity engine: TextMesh Pro. Texts keep their text and settings and
// measure plainly: a line is characters x fontSize x 0.5 wide and each line fontSize x 1.2 high
// (rich-text tags not counted); world-space TextMeshPro works at a tenth of that scale, as TMP's does.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : ScriptableObject
    {
        [SerializeField] string m_FamilyName = "";
    }

    public class TMP_Settings : ScriptableObject
    {
        [SerializeField] TMP_FontAsset m_defaultFontAsset;

        /// <summary>The project's settings asset, Resources/TMP Settings.</summary>
        public static TMP_Settings instance => Resources.Load<TMP_Settings>("TMP Settings");
        /// <summary>
        /// In this stub `instance` calls Resources.Load on every access, and this getter reads it
        /// twice. TMP's TMP_Settings instead keeps the asset it loaded first.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => instance != null ? instance.m_defaultFontAsset : null;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] protected TextOverflowModes m_overflowMode;

        /// <summary>
        /// Every span in angle brackets is dropped when measuring, even one that is not a tag. TMP
        /// removes only the tags it recognizes and shows any others as text.
        /// </summary>
        static readonly Regex Tags = new Regex("<[^<>]*>");

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => m_textAlignment = (TextAlignmentOptions)((int)m_textAlignment & ~0xFF | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & ~0xFF);
            set => m_textAlignment = (TextAlignmentOptions)((int)m_textAlignment & 0xFF | (int)value);
        }

        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => m_TextWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }

        /// <summary>World units per font-size unit: a tenth for world-space text.</summary>
        internal virtual float Scale => 1f;

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text);

        public Vector2 GetPreferredValues(string text)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            string[] lines = Tags.Replace(text, "").Split('\n');
            float em = m_fontSize * Scale;
            return new Vector2(lines.Max(l => l.TrimEnd('\r').Length) * em * 0.5f, lines.Length * em * 1.2f);
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    /// <summary>World-space text, drawn by its MeshRenderer.</summary>
    [RequireComponent(typeof(MeshRenderer))]
    [RequireComponent(typeof(MeshFilter))]
    public class TextMeshPro : TMP_Text
    {
        internal override float Scale => 0.1f;
        public Renderer renderer => GetComponent<MeshRenderer>();
        public int sortingOrder { get => renderer != null ? renderer.sortingOrder : 0; set { if (renderer != null) renderer.sortingOrder = value; } }
    }

    /// <summary>Text on a uGUI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }
}
