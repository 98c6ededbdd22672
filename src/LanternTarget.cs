/*
 * Declares an empty Unity component with no fields or behaviour of its own.
 */
using UnityEngine;

namespace Torrinex
{
    public sealed class LanternTarget : MonoBehaviour
    {
    }
}
