/*
 * Shows this button's description tooltip while the pointer is over it or while it is selected,
 * and hides the tooltip only when neither is true. The two flags track each source separately.
 * Moving the pointer away therefore keeps the tooltip while the button stays selected, and
 * deselecting keeps it while the pointer remains.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuateLor
{
    public class DalsaZoModeButtonEvents : MonoBehaviour,
        UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler,
        UnityEngine.EventSystems.ISelectHandler,
        UnityEngine.EventSystems.IDeselectHandler
    {
        private string description;
        private bool pointerInside;
        private bool selected;

        /// <summary>
        /// Until this is called, description is null, and null is what the handlers pass to
        /// ShowTooltip.
        /// </summary>
        public void Initialize(string text)
        {
            description = text;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
        {
            pointerInside = true;
            DalsaZoModeMenuUI.ShowTooltip(description);
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
        {
            pointerInside = false;
            if (!selected)
                DalsaZoModeMenuUI.HideTooltip();
        }

        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            selected = true;
            DalsaZoModeMenuUI.ShowTooltip(description);
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            selected = false;
            if (!pointerInside)
                DalsaZoModeMenuUI.HideTooltip();
        }
    }
}
