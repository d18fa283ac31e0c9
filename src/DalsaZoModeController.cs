/*
 * Holds two global mode flags. Final mode is a one-way latch: entering it clears destruction mode,
 * and after that both toggling and re-entering are ignored. The templates are checked before the
 * latch is set, so a failed attempt leaves final mode off and can be retried.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuateLor
{
    public static class DalsaZoModeController
    {
        public static bool DestructionModeEnabled { get; private set; }
        public static bool FinalModeEnabled { get; private set; }

        public static void ToggleDestructionMode()
        {
            if (FinalModeEnabled)
                return;

            DestructionModeEnabled = !DestructionModeEnabled;
            Debug.Log("[QuateLor] Destruction Mode: " + DestructionModeEnabled);
            DalsaZoModeMenuUI.RefreshModeButton();
        }

        public static void EnterFinalMode(Button buttonTemplate, Component textTemplate)
        {
            if (FinalModeEnabled)
                return;

            if (buttonTemplate == null || textTemplate == null)
            {
                Debug.LogError("[QuateLor] Final Mode templates missing!");
                return;
            }

            FinalModeEnabled = true;
            DestructionModeEnabled = false;
            Debug.Log("[QuateLor] FINAL MODE ACTIVATED!");

            DalsaZoFinalModeScreen.Show(buttonTemplate, textTemplate);
        }
    }
}
