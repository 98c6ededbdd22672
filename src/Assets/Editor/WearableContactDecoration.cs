#nullable enable
using UnityEngine;

namespace Torrinex
{
    /// <summary>Marks a renderer/attachment as contained by its parent wearable.</summary>
    [DisallowMultipleComponent]
    public sealed class WearableContactDecoration : MonoBehaviour { }
}
