using System;

namespace Torrinex
{
    /// <summary>The host's room configuration, sent to each guest and watcher as JSON.</summary>
    [Serializable]
    public sealed class NetworkMatchConfig
    {
        public uint version = NetworkProtocol.Version;
        public int activity = NetworkProtocol.Colosseum;
        public int field;
        public int hoops;
        public int timeOfDay = -1;
        public int seats = 2;
        public int seat;
        public int hostSeat;
        public bool party;
        public bool freePlayHeat = true;
        public bool freePlayInfiniteEnergy;
        public bool purist;
        public string hostName;
        public string hostPlayFabId;
        public string configurationHash;
        public int configurationVersion;
        public string tuning;
        public ControlScheme scheme;
        public uint matchEpoch;
    }
}
