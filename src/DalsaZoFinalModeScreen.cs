/*
 * Builds a full-screen overlay and pauses the game beneath it. Show freezes game time, frees the
 * cursor, and creates an overlay canvas sorted above other canvases. It stacks coloured image
 * strips and cloned text labels over an opaque black backdrop. Text and the single button are
 * cloned from templates the caller supplies, so they keep that template's styling. The title, glow
 * and scanline are handed to DalsaZoFinalScreenAnimator for animation, and at the end each camera
 * that FindObjectsOfType returns is disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuateLor
{
    internal static class DalsaZoFinalModeScreen
    {
        /// <summary>
        /// Root of the overlay. While it refers to a live object, Show returns at once, so repeated
        /// calls do not build a second screen. A destroyed object compares equal to null in Unity,
        /// so once the root is gone the screen can be built again.
        /// </summary>
        private static GameObject screenRoot;

        /// <summary>
        /// Creates an Image whose rect fills exactly its anchor box, because both offsets are zero.
        /// For example, anchorMin (0.05, 0.91) and anchorMax (0.95, 0.914) give a strip 90% of the
        /// canvas wide and 0.4% tall. Raycasting is off so decorative layers do not catch clicks;
        /// callers that need a blocker turn it back on.
        /// </summary>
        private static Image CreateImage(Transform parent, string name, Color color,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            // Passing false keeps local values, so the anchors set next are relative to the parent
            // rather than adjusted to preserve the world position.
            imageObject.transform.SetParent(parent, false);
            RectTransform rect = imageObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Clones the template object, then renames it. It passes the clone through
        /// DalsaZoModeMenuUI to turn off localization, find the label and set its text, and then
        /// lays it out and styles it. The label can be a TextMeshPro text or a legacy Text, and
        /// each branch styles only its own type. If the label is neither, only the text and layout
        /// are applied. legacyAlignment is used only by the legacy branch, because TMP is always
        /// centered. The legacy font size is rounded, so 104f becomes 104.
        /// </summary>
        private static Component CreateText(Component template, Transform parent, string name, string value,
            Vector2 anchorMin, Vector2 anchorMax, float fontSize, Color color, TextAnchor legacyAlignment)
        {
            GameObject textObject = Object.Instantiate(template.gameObject, parent, false);
            textObject.name = name;
            DalsaZoModeMenuUI.DisableLocalization(textObject);
            Component label = DalsaZoModeMenuUI.FindLabel(textObject);
            DalsaZoModeMenuUI.SetLabel(label, value);

            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            TMPro.TMP_Text tmp = label as TMPro.TMP_Text;
            if (tmp != null)
            {
                tmp.alignment = TMPro.TextAlignmentOptions.Center;
                tmp.fontSize = fontSize;
                tmp.color = color;
                tmp.fontStyle = TMPro.FontStyles.Bold;
                tmp.enableWordWrapping = true;
                tmp.raycastTarget = false;
            }

            Text legacy = label as Text;
            if (legacy != null)
            {
                legacy.alignment = legacyAlignment;
                legacy.fontSize = Mathf.RoundToInt(fontSize);
                legacy.color = color;
                legacy.fontStyle = FontStyle.Bold;
                legacy.raycastTarget = false;
            }

            return label;
        }

        /// <summary>
        /// Returns early, before any side effect, if the screen exists or if either template is
        /// null; the second case is logged.
        /// </summary>
        public static void Show(Button buttonTemplate, Component textTemplate)
        {
            if (screenRoot != null)
                return;

            if (buttonTemplate == null || textTemplate == null)
            {
                Debug.LogError("[QuateLor] Final screen templates missing!");
                return;
            }

            DalsaZoFinalModeMusic.Play();

            // A timeScale of zero halts scaled-time gameplay. The animator therefore reads
            // unscaled time, because scaled time would never advance the fade.
            Time.timeScale = 0f;
            // Unlocking and showing the cursor lets the player reach the Leave button.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            screenRoot = new GameObject("DalsaZo_FinalModeCanvas");

            Canvas canvas = screenRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // overrideSorting together with sortingOrder short.MaxValue (32767) draws this canvas
            // above every overlay canvas that has a lower order.
            canvas.overrideSorting = true;
            canvas.sortingOrder = short.MaxValue;

            CanvasScaler scaler = screenRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With match 0.5, width and height count equally in log space. At 3840x2160 both
            // factors are 2, so the 390x82 button renders at 780x164 pixels.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // Without a GraphicRaycaster on this canvas, the button could not receive pointer
            // clicks.
            screenRoot.AddComponent<GraphicRaycaster>();

            // UI receives no pointer events without an EventSystem, so one is created here only if
            // none is current.
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                GameObject eventObject = new GameObject("DalsaZo_FinalEventSystem");
                eventObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
                eventObject.AddComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            }

            // The whole screen starts fully transparent, and the animator raises the group alpha
            // toward 1.
            CanvasGroup group = screenRoot.AddComponent<CanvasGroup>();
            group.alpha = 0f;

            Image background = CreateImage(screenRoot.transform, "Final_Background",
                new Color(0f, 0f, 0f, 1f), Vector2.zero, Vector2.one);
            // The backdrop takes clicks that miss the button, so they do not reach UI drawn
            // underneath.
            background.raycastTarget = true;

            // A faint red band covers the middle half of the height at 22% opacity.
            CreateImage(screenRoot.transform, "Final_RedAtmosphere",
                new Color(0.35f, 0.005f, 0.015f, 0.22f),
                new Vector2(0f, 0.25f), new Vector2(1f, 0.75f));

            // Four thin strips form a frame inset 5% from each edge. The horizontal strips are
            // 0.004 of the height and the vertical strips 0.002 of the width.
            CreateImage(screenRoot.transform, "Final_TopBorder",
                new Color(0.8f, 0.015f, 0.035f, 0.9f),
                new Vector2(0.05f, 0.91f), new Vector2(0.95f, 0.914f));
            CreateImage(screenRoot.transform, "Final_BottomBorder",
                new Color(0.8f, 0.015f, 0.035f, 0.9f),
                new Vector2(0.05f, 0.085f), new Vector2(0.95f, 0.089f));
            CreateImage(screenRoot.transform, "Final_LeftBorder",
                new Color(0.5f, 0.01f, 0.025f, 0.7f),
                new Vector2(0.05f, 0.1f), new Vector2(0.052f, 0.9f));
            CreateImage(screenRoot.transform, "Final_RightBorder",
                new Color(0.5f, 0.01f, 0.025f, 0.7f),
                new Vector2(0.948f, 0.1f), new Vector2(0.95f, 0.9f));

            // The glow's alpha set here is overwritten every frame by the animator's pulse.
            Image glow = CreateImage(screenRoot.transform, "Final_TitleGlow",
                new Color(0.7f, 0.01f, 0.025f, 0.12f),
                new Vector2(0.15f, 0.49f), new Vector2(0.85f, 0.72f));

            // The label is returned as a Component and later cast to Graphic for the animator. If
            // the label is neither TMP nor legacy Text, that cast gives null and the animator
            // skips the title.
            Component title = CreateText(textTemplate, screenRoot.transform, "Final_Title",
                "You died", new Vector2(0.1f, 0.55f), new Vector2(0.9f, 0.72f), 104f,
                new Color(0.95f, 0.035f, 0.06f), TextAnchor.MiddleCenter);

            CreateImage(screenRoot.transform, "Final_MessageSeparator",
                new Color(0.8f, 0.015f, 0.035f, 0.8f),
                new Vector2(0.3f, 0.465f), new Vector2(0.7f, 0.469f));

            CreateText(textTemplate, screenRoot.transform, "Final_Message",
                "You have been killed by DalsaZo",
                new Vector2(0.12f, 0.36f), new Vector2(0.88f, 0.45f), 32f,
                Color.white, TextAnchor.MiddleCenter);

            // The starting anchors match the animator's lower bound of 0.2 and its strip height of
            // 0.005.
            Image scanline = CreateImage(screenRoot.transform, "Final_Scanline",
                new Color(0.95f, 0.02f, 0.045f, 0.18f),
                new Vector2(0.06f, 0.2f), new Vector2(0.94f, 0.205f));

            GameObject leaveObject = Object.Instantiate(
                buttonTemplate.gameObject,
                screenRoot.transform,
                false);
            leaveObject.name = "FinalMode_LeaveGame";

            Button leaveButton = leaveObject.GetComponent<Button>();
            // The clone's events are reset before the single listener added here,
            // Application.Quit, which closes the application when the button is clicked.
            DalsaZoModeMenuUI.ResetButtonEvents(leaveButton);
            DalsaZoModeMenuUI.DisableLocalization(leaveObject);
            DalsaZoModeMenuUI.SetLabel(DalsaZoModeMenuUI.FindLabel(leaveObject), "Leave game");
            leaveButton.interactable = true;
            leaveButton.onClick.AddListener(Application.Quit);

            Navigation navigation = leaveButton.navigation;
            // Navigation None stops keyboard or gamepad input from moving the selection to or from
            // this button.
            navigation.mode = Navigation.Mode.None;
            leaveButton.navigation = navigation;

            RectTransform leaveRect = leaveObject.GetComponent<RectTransform>();
            // Both anchors collapse to one point at (0.5, 0.19), so sizeDelta becomes the absolute
            // size of 390x82 reference units, centred at 19% of the height.
            leaveRect.anchorMin = new Vector2(0.5f, 0.19f);
            leaveRect.anchorMax = new Vector2(0.5f, 0.19f);
            leaveRect.pivot = new Vector2(0.5f, 0.5f);
            leaveRect.sizeDelta = new Vector2(390f, 82f);
            leaveRect.anchoredPosition = Vector2.zero;

            // The template may have no target graphic, so the tint is applied only when one
            // exists.
            if (leaveButton.image != null)
            {
                leaveButton.image.color = new Color(0.55f, 0.015f, 0.03f);
            }

            // The scanline's lowest position, 0.2, falls inside the button's span of about 0.152
            // to 0.228 at 1080 height. Making the button the last sibling draws it above the
            // scanline.
            leaveButton.transform.SetAsLastSibling();

            // The animator is attached to the root, so it lives and dies with the screen.
            DalsaZoFinalScreenAnimator animator = screenRoot.AddComponent<DalsaZoFinalScreenAnimator>();
            animator.Initialize(group, title as Graphic, glow, scanline);

            // A Screen Space Overlay canvas renders without a camera, so the overlay stays visible
            // after the scene cameras stop.
            Camera[] cameras = Object.FindObjectsOfType<Camera>();
            foreach (Camera cam in cameras)
            {
                if (cam != null)
                    cam.enabled = false;
            }

            Debug.Log("[QuateLor] FINAL MODE SCREEN CREATED!");
        }
    }
}
