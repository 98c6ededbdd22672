using System;

namespace Torrinex
{
    // What a wizard appears as on someone else's screen. Both values are stable ids resolved
    // against whatever the receiver's catalogue calls current.
    [Serializable]
    public sealed class MatchLook
    {
        /// <summary>
        /// Public fields, since Unity serializes only public or [SerializeField] fields of a
        /// [Serializable] class.
        /// </summary>
        public string[] items;
        public string skin;
    }
}
