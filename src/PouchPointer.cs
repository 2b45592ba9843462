/*
 * Turns pointer input on an inventory slot into one Select callback, checking both the left and
 * right keys of each modifier pair so either side counts.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace SolreTec.GoldPouch
{
    // Pointer-handler component. OnPointerClick fires the Select callback on a left click, passing the
    // shift and ctrl/alt modifier states; OnDrop fires Select with no modifiers. Caller wires `Select` to a handler.
    public sealed class PouchPointer : MonoBehaviour, IPointerClickHandler, IDropHandler
    {
        /// <summary>
        /// Null means no listener, and both handlers check for it, so events before wiring are
        /// ignored; the first argument is shift, the second ctrl or alt.
        /// </summary>
        public System.Action<bool, bool> Select;

        public void OnPointerClick(PointerEventData data)
        {
            if (data.button != PointerEventData.InputButton.Left || Select == null) return;
            bool shift = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
            // Alt is folded into the same flag as ctrl, so a handler cannot tell them apart.
            bool ctrl = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true)
                     || ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
            Select(shift, ctrl);
        }

        public void OnDrop(PointerEventData data)
        {
            // The dragged item is never read here, so any drop counts as a plain selection.
            if (Select != null) Select(false, false);
        }
    }
}
