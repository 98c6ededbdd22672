using Unity.Netcode;

namespace Torrinex
{
    /// <summary>One seat's own practice ember in the commons, and its latest practice notice.</summary>
    public struct PersonalEmberState : INetworkSerializeByMemcpy
    {
        public NetworkEmberState ember;
        public uint notice;
        public byte kind;
        public float value;
    }
}
