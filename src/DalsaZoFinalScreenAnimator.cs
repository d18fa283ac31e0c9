/*
 * Animates the final screen every frame with unscaled time, so it keeps running while timeScale is
 * zero. It fades the canvas group in, pulses the title colour and glow alpha on one shared wave,
 * and sweeps the scanline up and down. Initialize supplies the references, and any reference left
 * null is skipped.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuateLor
{
    public class DalsaZoFinalScreenAnimator : MonoBehaviour
    {
        private CanvasGroup canvasGroup;
        private Graphic title;
        private Image glow;
        private Image scanline;
        private float elapsed;

        public void Initialize(CanvasGroup group, Graphic titleGraphic,
            Image glowImage, Image scanlineImage)
        {
            canvasGroup = group;
            title = titleGraphic;
            glow = glowImage;
            scanline = scanlineImage;
        }

        private void Update()
        {
            float delta = Time.unscaledDeltaTime;
            elapsed += delta;

            if (canvasGroup != null)
            {
                // Alpha rises by 0.85 per second, so a fade from 0 reaches 1 after about 1.18
                // seconds and then stays clamped at 1.
                canvasGroup.alpha = Mathf.MoveTowards(canvasGroup.alpha, 1f, delta * 0.85f);
            }

            // This maps a sine wave into the range 0 to 1, with a period of 2π/1.8, about 3.5
            // seconds.
            float pulse = (Mathf.Sin(Time.unscaledTime * 1.8f) + 1f) * 0.5f;

            if (title != null)
            {
                title.color = Color.Lerp(
                    new Color(0.58f, 0.015f, 0.035f, 1f),
                    new Color(1f, 0.12f, 0.16f, 1f),
                    pulse);
            }

            if (glow != null)
            {
                Color color = glow.color;
                color.a = Mathf.Lerp(0.07f, 0.23f, pulse);
                glow.color = color;
            }

            if (scanline != null)
            {
                RectTransform rect = scanline.rectTransform;
                // At 0.09 per second, PingPong takes about 11.1 seconds to move one way between y
                // 0.2 and y 0.85.
                float y = Mathf.Lerp(0.2f, 0.85f, Mathf.PingPong(Time.unscaledTime * 0.09f, 1f));
                rect.anchorMin = new Vector2(0.06f, y);
                rect.anchorMax = new Vector2(0.94f, y + 0.005f);
            }
        }
    }
}
