// Stand-in for TextMeshPro, the text renderer the game uses: only the members the plug-in calls.
// Text is kept as a string; nothing is drawn.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 18f;
        public float fontSizeMin { get; set; } = 10f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
        /// <summary>
        /// Estimates width as half the font size per character on one line; TextMeshPro measures
        /// the real glyphs.
        /// </summary>
        public float preferredWidth => text.Length * fontSize * 0.5f;
        /// <summary>
        /// Counts lines by newlines only, at 1.2 times the font size each: "a\nb" at size 18 gives
        /// 43.2, and text never wraps at the width.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f * (1 + text.Split('\n').Length - 1);
        public Vector2 GetPreferredValues(string t) => new(t.Length * fontSize * 0.5f, fontSize * 1.2f);
        /// <summary>Lines wrap at the width, each letter half the font size wide.</summary>
        public Vector2 GetPreferredValues(string t, float width, float height) =>
            new(width, fontSize * 1.2f * t.Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length * fontSize * 0.5f / width))));
        public HorizontalAlignmentOptions horizontalAlignment { get; set; }
        /// <summary>The text's box, from its left edge, half the font size wide per letter.</summary>
        public Bounds textBounds => new(new Vector3(text.Length * fontSize * 0.25f, 0f, 0f), new Vector3(text.Length * fontSize * 0.5f, fontSize, 0f));
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        /// <summary>
        /// Does nothing here, as no mesh exists; in TextMeshPro it rebuilds the text geometry.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public class SelectionEvent : UnityEngine.Events.UnityEvent<string> { }
        public SelectionEvent onSelect { get; set; } = new();
        public SubmitEvent onSubmit { get; set; } = new();
        public SelectionEvent onDeselect { get; set; } = new();
        string _text = "";
        /// <summary>Typing goes through text and tells the listeners; SetTextWithoutNotify does not.</summary>
        public string text { get => _text; set { _text = value; onValueChanged.Invoke(value); } }
        public void SetTextWithoutNotify(string value) => _text = value;
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public bool isFocused { get; set; }
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
