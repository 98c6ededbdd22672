namespace Torrinex
{
    /// <summary>Why a Relay-only network start did not reach a connected transport.</summary>
    enum RelayStartFailure
    {
        None,
        PolicyRejected,
        Cancelled,
        TransportNotReady,
        StartRefused,
        TransportStopped,
        Timeout,
        Unexpected
    }
}
