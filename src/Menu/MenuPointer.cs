using UnityEngine;
using UnityEngine.EventSystems;

namespace Torrinex
{
    /// <summary>Sits on a menu row: hovering with the mouse focuses the row, as the arrow keys would.</summary>
    public sealed class MenuPointer : MonoBehaviour, IPointerEnterHandler
    {
        public GameMenu menu;
        public int row;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (menu == null || menu.DialogOpen || !InputPresentation.PointerCanFocus(eventData.delta)) return;
            if (menu.Selection != row) menu.Focus(row, false);
        }
    }
}
