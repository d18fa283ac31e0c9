/*
 * Adds two buttons to the game's escape menu by cloning its resume button: one toggles destruction
 * mode and the other enters final mode. Harmony postfixes call Attach after the menu's Awake and
 * after every OnOpen. Attach reads the menu's private container and resume button by reflection,
 * and reuses buttons it finds by object name, so repeated calls do not stack duplicates. A single
 * tooltip label, cloned from the resume label, sits near the bottom of the canvas. The tooltip is
 * shown through ShowTooltip and hidden on menu close and when final mode is entered. All
 * references live in static fields that each Attach refreshes.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuateLor
{
    internal static class DalsaZoModeMenuUI
    {
        /// <summary>
        /// These object names are the lookup keys FindOrCreateButton uses to find earlier copies.
        /// Changing one makes the next Attach create a second button beside the old one.
        /// </summary>
        private const string DESTRUCTION_NAME = "DalsaZo_DestructionModeButton";
        private const string FINAL_NAME = "DalsaZo_FinalModeButton";
        private const string DESTRUCTION_DESCRIPTION =
            "DalsaZo enters Berserk form. Now he can destroy entire worlds.";
        private const string FINAL_DESCRIPTION =
            "DalsaZo enters God of Death form. Now he will eliminate everything.";
        /// <summary>
        /// Static and overwritten on every Attach. EnterFinalMode passes the latest resumeTemplate
        /// and textTemplate on to the controller.
        /// </summary>
        private static Button resumeTemplate;
        private static Button destructionButton;
        private static Button finalButton;
        private static Component textTemplate;
        private static TMP_Text tooltipTMP;
        private static Text tooltipLegacy;
        private static GameObject tooltipObject;

        /// <summary>
        /// Prefers a TextMeshPro label over a legacy Text label and searches inactive children too.
        /// It returns null if neither is present.
        /// </summary>
        internal static Component FindLabel(GameObject go)
        {
            TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
                return tmp;

            return go.GetComponentInChildren<Text>(true);
        }

        internal static void SetLabel(Component label, string value)
        {
            if (label == null)
                return;

            if (label is TMP_Text tmp)
            {
                tmp.text = value;
                return;
            }

            if (label is Text legacy)
                legacy.text = value;
        }

        /// <summary>
        /// Matches by runtime type name only, so any behaviour whose class is named LocalizeText is
        /// disabled, in any namespace and on inactive children as well.
        /// </summary>
        internal static void DisableLocalization(GameObject go)
        {
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour != null && behaviour.GetType().Name == "LocalizeText")
                    behaviour.enabled = false;
            }
        }

        /// <summary>
        /// A cloned button carries copies of the resume button's serialized click listeners, and
        /// RemoveAllListeners leaves serialized listeners in place. Replacing the private event
        /// field clears both kinds; RemoveAllListeners is only the fallback when that field cannot
        /// be found.
        /// </summary>
        internal static void ResetButtonEvents(Button button)
        {
            FieldInfo field = AccessTools.Field(typeof(Button), "m_OnClick");
            if (field != null)
            {
                field.SetValue(button, new Button.ButtonClickedEvent());
                return;
            }

            button.onClick.RemoveAllListeners();
        }

        public static void Attach(EscapeMenuComponent menu)
        {
            if (menu == null)
                return;

            // Both references are private fields of the game's menu, so they are read by
            // reflection on every call.
            Transform container = AccessTools
                .Field(typeof(EscapeMenuComponent), "m_ButtonsContainer")
                .GetValue(menu) as Transform;

            resumeTemplate = AccessTools
                .Field(typeof(EscapeMenuComponent), "m_ResumeButton")
                .GetValue(menu) as Button;

            if (container == null || resumeTemplate == null)
            {
                Debug.LogError("[QuateLor] Escape menu references missing!");
                return;
            }

            textTemplate = FindLabel(resumeTemplate.gameObject);
            if (textTemplate == null)
            {
                Debug.LogError("[QuateLor] Resume button label not found!");
                return;
            }

            // The canvas is searched for upward first and then downward. Without a canvas the
            // buttons are still added, but no tooltip is created.
            Canvas canvas = menu.GetComponentInParent<Canvas>();
            if (canvas == null)
                canvas = menu.GetComponentInChildren<Canvas>(true);
            if (canvas != null)
                CreateTooltip(canvas, textTemplate);

            destructionButton = FindOrCreateButton(
                container,
                DESTRUCTION_NAME,
                "Destruction Mode",
                DESTRUCTION_DESCRIPTION,
                DalsaZoModeController.ToggleDestructionMode);

            finalButton = FindOrCreateButton(
                container,
                FINAL_NAME,
                "Final Mode",
                FINAL_DESCRIPTION,
                EnterFinalMode);

            // Runs after the buttons exist, so the destruction button's tint matches the current
            // mode every time the menu opens.
            RefreshModeButton();

            // This step is optional: if the menu type has no such method, it is skipped without an
            // error.
            MethodInfo rebuildNavigation = AccessTools.Method(
                typeof(EscapeMenuComponent),
                "RebuildNavigation");

            if (rebuildNavigation != null)
                rebuildNavigation.Invoke(menu, null);

            Debug.Log("[QuateLor] Custom ESC buttons attached!");
        }

        private static Button FindOrCreateButton(
            Transform container,
            string objectName,
            string label,
            string description,
            UnityAction action)
        {
            // Reusing a child with the same name keeps one button of each kind even though Attach
            // runs on Awake and again on every open.
            Transform existing = container.Find(objectName);
            Button button = existing != null ? existing.GetComponent<Button>() : null;
            if (button == null)
            {
                // Passing false keeps the clone's local layout values, so it takes its place under
                // the container instead of keeping the template's world position.
                GameObject copy = Object.Instantiate(
                    resumeTemplate.gameObject,
                    container,
                    false);
                copy.name = objectName;
                button = copy.GetComponent<Button>();
            }

            if (button == null)
                return null;

            // The reset also runs on reused buttons. Because AddListener follows it, each button
            // holds exactly one handler after every Attach instead of one more per menu open.
            ResetButtonEvents(button);
            DisableLocalization(button.gameObject);
            SetLabel(FindLabel(button.gameObject), label);
            button.onClick.AddListener(action);
            button.interactable = true;
            // Navigation is a struct, so it must be copied, changed and assigned back for the
            // change to take effect.
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Automatic;
            button.navigation = navigation;

            // The description is re-applied on every call, whether the events component was just
            // added or already present.
            DalsaZoModeButtonEvents events =
                button.GetComponent<DalsaZoModeButtonEvents>();
            if (events == null)
                events = button.gameObject.AddComponent<DalsaZoModeButtonEvents>();
            events.Initialize(description);

            button.gameObject.SetActive(true);
            // Moving to the last sibling puts the button after the existing ones. The destruction
            // button is handled first, so the final mode button ends up at the very bottom.
            button.transform.SetAsLastSibling();
            return button;
        }

        /// <summary>
        /// The tooltip is hidden first because the menu may not close through OnClose when final
        /// mode begins.
        /// </summary>
        private static void EnterFinalMode()
        {
            HideTooltip();
            DalsaZoModeController.EnterFinalMode(resumeTemplate, textTemplate);
        }

        public static void RefreshModeButton()
        {
            if (destructionButton == null)
                return;

            // Tints the button red (0.85, 0.22, 0.12) while destruction mode is on and white
            // otherwise. Buttons without an image are left as they are.
            if (destructionButton.image != null)
            {
                destructionButton.image.color =
                    DalsaZoModeController.DestructionModeEnabled
                        ? new Color(0.85f, 0.22f, 0.12f, 1f)
                        : Color.white;
            }
        }

        /// <summary>
        /// The early return keeps the tooltip to a single instance. If Unity has destroyed the
        /// object, the == null check is true again and a new tooltip is built.
        /// </summary>
        private static void CreateTooltip(Canvas canvas, Component template)
        {
            if (tooltipObject != null)
                return;

            tooltipObject = Object.Instantiate(
                template.gameObject,
                canvas.transform,
                false);
            tooltipObject.name = "DalsaZo_ModeTooltip";
            DisableLocalization(tooltipObject);
            Component label = FindLabel(tooltipObject);
            tooltipTMP = label as TMP_Text;
            tooltipLegacy = label as Text;
            // If the clone has neither label type, it is destroyed and the reference cleared, so
            // ShowTooltip and HideTooltip do nothing afterwards.
            if (tooltipTMP == null && tooltipLegacy == null)
            {
                Object.Destroy(tooltipObject);
                tooltipObject = null;
                return;
            }

            RectTransform rect = tooltipObject.GetComponent<RectTransform>();
            // The anchors span 8% to 92% of the canvas width and 4.5% to 13.5% of its height, and
            // zero offsets make the label fill that band exactly. On a 1920x1080 canvas that is x
            // 153.6 to 1766.4 and y 48.6 to 145.8 from the bottom.
            rect.anchorMin = new Vector2(0.08f, 0.045f);
            rect.anchorMax = new Vector2(0.92f, 0.135f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            if (tooltipTMP != null)
            {
                tooltipTMP.alignment = TextAlignmentOptions.Center;
                // Turning off raycast targeting keeps the label from catching pointer events meant
                // for the buttons beneath it.
                tooltipTMP.raycastTarget = false;
            }
            else
            {
                tooltipLegacy.alignment = TextAnchor.MiddleCenter;
                tooltipLegacy.raycastTarget = false;
            }
            SetLabel(label, "");
            tooltipObject.SetActive(false);
        }

        public static void ShowTooltip(string text)
        {
            if (tooltipObject == null)
                return;

            // The cast gives both branches of the conditional a common type.
            Component label = tooltipTMP != null
                ? (Component)tooltipTMP
                : tooltipLegacy;
            SetLabel(label, text);
            tooltipObject.SetActive(true);
            // Making the tooltip the last sibling draws it above everything else on the canvas.
            tooltipObject.transform.SetAsLastSibling();
        }

        public static void HideTooltip()
        {
            if (tooltipObject != null)
                tooltipObject.SetActive(false);
        }
    }

    /// <summary>
    /// The Awake and OnOpen postfixes both call Attach. That way the buttons exist from the start
    /// and are re-checked, relabelled and re-tinted each time the menu opens.
    /// </summary>
    [HarmonyPatch(typeof(EscapeMenuComponent), "Awake")]
    internal static class DalsaZoEscapeMenuAwakePatch
    {
        private static void Postfix(EscapeMenuComponent __instance)
        {
            DalsaZoModeMenuUI.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(EscapeMenuComponent), "OnOpen")]
    internal static class DalsaZoEscapeMenuOpenPatch
    {
        private static void Postfix(EscapeMenuComponent __instance)
        {
            DalsaZoModeMenuUI.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(EscapeMenuComponent), "OnClose")]
    internal static class DalsaZoEscapeMenuClosePatch
    {
        private static void Postfix()
        {
            DalsaZoModeMenuUI.HideTooltip();
        }
    }
}
