using UnityEngine;

namespace Torrinex
{
    /// <summary>Curves of a curve wearable's skin: the first is the band the item's own rig drives (its surface).</summary>
    public static class CurveAxis
    {
        public const int Surface = 0;
    }

    /// <summary>The dye colour property of a curve wearable's materials.</summary>
    public static class ItemColor
    {
        public static readonly int ID = Shader.PropertyToID(CharacterAppearance.ColorProperty);
    }
}
