using UnityEngine;

namespace Torrinex
{
    // GameMenu members that the menu's older parts call and no other part declares.
    public sealed partial class GameMenu
    {
        /// <summary>A soft backing card under one section of a dialog (the wallet's two kinds of spark).</summary>
        void Shadow(RectTransform box, float x, float y, float width, float height) =>
            MenuArt.Panel(Rect("shadow", box, x, y, width, height), MenuArt.Inset, false).raycastTarget = false;
    }
}
