// Stand-in for TextMeshPro's UI text (the game's text renderer). ForceMeshUpdate lays the text out
// by one fixed-width rule: every character is GlyphWidth wide and GlyphHeight high, in one line
// from the left edge of the text's rect, centred vertically.
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public Vector3 bottomLeft;
        public Vector3 topLeft;
        public Vector3 bottomRight;
        public Vector3 topRight;
    }

    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public sealed class TextMeshProUGUI : Behaviour
    {
        public const float GlyphWidth = 10f;
        public const float GlyphHeight = 20f;

        public string text { get; set; } = string.Empty;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public Bounds textBounds { get; private set; }

        /// <summary>
        /// Both arguments are ignored here and the layout always runs, while TextMeshPro skips an
        /// inactive object unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Rect area = rectTransform.rect;
            float bottom = area.yMin + (area.height - GlyphHeight) / 2f;
            string value = text ?? string.Empty;
            textInfo.characterCount = value.Length;
            // The array here is always exactly as long as the text, while TextMeshPro reuses a
            // larger one and only its first characterCount entries count.
            textInfo.characterInfo = new TMP_CharacterInfo[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                float left = area.xMin + i * GlyphWidth;
                textInfo.characterInfo[i] = new TMP_CharacterInfo
                {
                    bottomLeft = new Vector3(left, bottom, 0f),
                    topLeft = new Vector3(left, bottom + GlyphHeight, 0f),
                    bottomRight = new Vector3(left + GlyphWidth, bottom, 0f),
                    topRight = new Vector3(left + GlyphWidth, bottom + GlyphHeight, 0f)
                };
            }
            Vector2 size = GetPreferredValues(value);
            textBounds = new Bounds(new Vector3(area.xMin + size.x / 2f, bottom + GlyphHeight / 2f, 0f), new Vector3(size.x, size.y, 0f));
        }

        public Vector2 GetPreferredValues(string value)
        {
            return new Vector2((value ?? string.Empty).Length * GlyphWidth, GlyphHeight);
        }
    }
}
