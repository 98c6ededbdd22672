namespace Torrinex
{
    /// <summary>Records of the push socket; each record ends with the record separator.</summary>
    public static class SubscribeProtocol
    {
        public const string MessageTerminator = "\u001e";
        public const string PingProbe = "{\"type\":\"ping\"}";
        public const string ClientActionProbe = "\"type\":\"close\"";
        public const string AckProbe = "\"type\":\"ack\"";
        public const string AckSuccess = "\"status\":\"success\"";
        public const string MessageType = "\"type\":\"message\"";
        public const string PolicyProbe = "\"type\":\"policy\"";
    }
}
