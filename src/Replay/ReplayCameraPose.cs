using System;
using UnityEngine;

namespace Torrinex
{
    /// <summary>A recorded camera: where a seat's (or the victory) camera stood, relative to the
    /// court origin. `recorded` is false when there was no live camera to copy.</summary>
    [Serializable]
    public struct ReplayCameraPose
    {
        public bool recorded;
        public Vector3 position;
        public Quaternion rotation;
        public float fieldOfView;
    }
}
