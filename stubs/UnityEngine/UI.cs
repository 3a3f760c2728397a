/*
 * Stand-in for Unity's UI module (UnityEngine.UI) and TextMeshPro (TMPro): graphics kept as data.
 */
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        private float m_alphaFrom = 1f;
        private float m_alphaTo = 1f;
        private float m_fadeStart;
        private float m_fadeDuration;
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;

        // The alpha moves to the target over the duration.
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            m_alphaFrom = GetAlpha();
            m_alphaTo = alpha;
            // ignoreTimeScale is ignored, so the fade always follows unscaled time, where Unity
            // follows scaled time when it is false.
            m_fadeStart = Time.unscaledTime;
            m_fadeDuration = duration;
        }

        public float GetAlpha() =>
            m_fadeDuration <= 0f ? m_alphaTo : Mathf.Lerp(m_alphaFrom, m_alphaTo, (Time.unscaledTime - m_fadeStart) / m_fadeDuration);
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { TopLeft, Center }

    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
