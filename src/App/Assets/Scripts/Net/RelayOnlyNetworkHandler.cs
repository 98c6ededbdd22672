/*
 * Starts and stops a Unity Relay session through an IRelayNetworkDriver, accepting only
 * configurations that RelayConnectionPolicy permits. StartAsync validates the configuration, then
 * takes a one-slot lock. Under that lock it configures the driver, starts a client or host, and
 * polls every 20 ms for up to 20 seconds until the transport connects. StopAsync advances an epoch
 * and cancels the running start, then takes the same lock, shuts the transport down and waits up
 * to 2 seconds. The first failure cause is recorded with elapsed time and a driver-state snapshot
 * for FailureDiagnostic.
 */
namespace Torrinex
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    sealed class RelayOnlyNetworkHandler : Unity.Services.Multiplayer.INetworkHandler
    {
        readonly IRelayNetworkDriver driver;
        readonly Action rejected;
        /// <summary>
        /// Returns seconds as a double; the default divides Stopwatch ticks by the Stopwatch
        /// frequency.
        /// </summary>
        readonly Func<double> clock;
        /// <summary>
        /// One slot, so a start and a stop never drive the transport at the same time.
        /// </summary>
        readonly SemaphoreSlim lifecycle = new SemaphoreSlim(1, 1);
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Holds the in-progress start's token source so StopAsync can cancel its polling.
        /// </summary>
        CancellationTokenSource starting;
        volatile bool closed, rejectionReported;
        int epoch;
        internal bool Closed { get => closed; private set => closed = value; }
        // Set when privacy validation fails and cleared at each start.
        internal bool Rejected { get; private set; }
        // Set once the transport reports a connected local host or client.
        internal bool Started { get; private set; }
        internal RelayStartFailure Failure { get; private set; }
        /// <summary>
        /// For example, a timeout 20013 ms in with a readable, available, listening but unconnected
        /// driver gives "/ftimeout/e20013/s1/a1/l1/c0".
        /// </summary>
        internal string FailureDiagnostic =>
            "/f" + FailureCode(Failure) + "/e" +
            failureElapsedMs.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "/s" + (failureStateKnown ? "1" : "0") +
            "/a" + (failureAvailable ? "1" : "0") +
            "/l" + (failureListening ? "1" : "0") +
            "/c" + (failureConnected ? "1" : "0");
        internal static string FailureCode(RelayStartFailure value) =>
            value == RelayStartFailure.PolicyRejected ? "policy" :
            value == RelayStartFailure.Cancelled ? "cancel" :
            value == RelayStartFailure.TransportNotReady ? "ready" :
            value == RelayStartFailure.StartRefused ? "refused" :
            value == RelayStartFailure.TransportStopped ? "stopped" :
            value == RelayStartFailure.Timeout ? "timeout" :
            value == RelayStartFailure.Unexpected ? "unexpected" : "none";
        int failureElapsedMs;
        bool failureStateKnown, failureAvailable, failureListening, failureConnected;
        // Record the first failure without risking a readback while unwinding.
        void Fail(RelayStartFailure value, double started)
        {
            // After the first failure, later ones are ignored, except that PolicyRejected always
            // overwrites.
            if (Failure != RelayStartFailure.None &&
                value != RelayStartFailure.PolicyRejected)
                return;
            Failure = value;
            // Clamped to 0 to 600000 ms; started at 10.0 s and read at 10.25 s gives 250.
            failureElapsedMs = (int)Math.Min(600000,
                Math.Max(0, (clock() - started) * 1000));
            failureStateKnown = false;
            // If a driver property throws, the snapshot is marked unknown and all three flags read
            // false.
            try
            {
                failureAvailable = driver.Available;
                failureListening = driver.Listening;
                failureConnected = driver.Connected;
                failureStateKnown = true;
            }
            catch { failureAvailable = failureListening = failureConnected = false; }
        }

        internal RelayOnlyNetworkHandler(
            Unity.Netcode.NetworkManager manager,
            Action rejected) : this(new RelayNgoDriver(manager), rejected)
        {
        }

        internal RelayOnlyNetworkHandler(
            IRelayNetworkDriver driver,
            Action rejected,
            Func<double> clock = null)
        {
            this.driver = driver;
            this.rejected = rejected;
            this.clock = clock ?? (() =>
                System.Diagnostics.Stopwatch.GetTimestamp() /
                (double)System.Diagnostics.Stopwatch.Frequency);
        }

        internal void Close()
        {
            // Idempotent, and the lifetime cancellation is permanent, so every later StartAsync
            // fails as Cancelled.
            if (closed) return;
            closed = true;
            lifetime.Cancel();
        }

        public async Task StartAsync(
            Unity.Services.Multiplayer.NetworkConfiguration configuration)
        {
            var started = clock();
            Rejected = false;
            Started = false;
            Failure = RelayStartFailure.None;
            var stage = RelayStartFailure.Unexpected;
            var acquired = false;
            var owns = false;
            try
            {
                var token = lifetime.Token;
                token.ThrowIfCancellationRequested();
                // A rejection closes the handler for good, and the callback fires at most once per
                // handler.
                if (!RelayConnectionPolicy.Permits(configuration))
                {
                    Rejected = true;
                    Fail(RelayStartFailure.PolicyRejected, started);
                    Close();
                    if (!rejectionReported)
                    {
                        rejectionReported = true;
                        rejected?.Invoke();
                    }
                    // The catch calls Fail again with the Unexpected stage, but Fail keeps the
                    // recorded PolicyRejected. Because the lock was never acquired, no shutdown
                    // happens.
                    throw new RelayPrivacyException();
                }
                // One launcher attempt owns the transport at a time.
                var ownedEpoch = epoch;
                // If Close cancels during the wait, acquired stays false and the finally does not
                // release a slot it never took.
                await lifecycle.WaitAsync(lifetime.Token);
                acquired = true;
                token = lifetime.Token;
                token.ThrowIfCancellationRequested();
                // A stop requested meanwhile advances the epoch.
                if (ownedEpoch != epoch) throw new OperationCanceledException();
                // Clears anything a concurrent attempt recorded while this one was waiting.
                Failure = RelayStartFailure.None;
                failureStateKnown = failureAvailable = failureListening =
                    failureConnected = false;
                failureElapsedMs = 0;
                // An earlier session that is still listening or shutting down is refused rather
                // than reused.
                if (!driver.Available || driver.Listening || driver.ShuttingDown)
                {
                    stage = RelayStartFailure.TransportNotReady;
                    throw new InvalidOperationException("Unity Transport is not ready");
                }
                // From here the transport may be running for this attempt, so the catch is allowed
                // to shut it down.
                owns = true;
                // Linked to the lifetime token, so either Close or StopAsync (through starting)
                // stops the polling.
                var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    lifetime.Token);
                try
                {
                    starting = linked;
                    driver.Configure(configuration.RelayServerData);
                    // Server and Host roles both start a host.
                    var client = configuration.Role ==
                        Unity.Services.Multiplayer.NetworkRole.Client;
                    if (!driver.Start(client))
                    {
                        stage = RelayStartFailure.StartRefused;
                        throw new InvalidOperationException("Unity Transport refused start");
                    }
                    // Allows 20 seconds; a clock of 100.0 gives a deadline of 120.0, which is
                    // about 1000 polls at 20 ms.
                    var deadline = clock() + 20;
                    while (!driver.Connected)
                    {
                        token = linked.Token;
                        token.ThrowIfCancellationRequested();
                        // A transport that stops listening before it connects fails at once as
                        // TransportStopped instead of waiting out the deadline.
                        if (!driver.Available || !driver.Listening)
                        {
                            stage = RelayStartFailure.TransportStopped;
                            throw new TimeoutException("Unity Transport did not connect");
                        }
                        if (clock() >= deadline)
                        {
                            stage = RelayStartFailure.Timeout;
                            throw new TimeoutException("Unity Transport did not connect");
                        }
                        // A cancelled delay throws TaskCanceledException, which the catch
                        // classifies as Cancelled.
                        await Task.Delay(20, linked.Token);
                    }
                    token = linked.Token;
                    // Checked again so that a cancel racing the final connection still fails the
                    // start.
                    token.ThrowIfCancellationRequested();
                    Started = true;
                }
                finally
                {
                    linked.Dispose();
                }
            }
            catch (Exception error)
            {
                // Any cancellation maps to Cancelled; otherwise the stage is used, and it stays
                // Unexpected for errors outside the named checks.
                Fail(
                    error is OperationCanceledException
                        ? RelayStartFailure.Cancelled
                        : stage,
                    started);
                // Shuts down only a transport this attempt started, never one that failed the
                // readiness check.
                if (acquired && owns && driver.Available && !driver.ShuttingDown) driver.Shutdown();
                throw;
            }
            finally
            {
                if (acquired)
                {
                    starting = null;
                    lifecycle.Release();
                }
            }
        }

        public async Task StopAsync()
        {
            // The epoch is advanced before taking the lock, so a start still waiting for it sees
            // the mismatch and cancels.
            Started = false;
            epoch++;
            starting?.Cancel();
            // Waits with no token, so it lets a running start unwind and release the lock first.
            await lifecycle.WaitAsync();
            try
            {
                if (!driver.Available) return;
                if (!driver.ShuttingDown && driver.Listening) driver.Shutdown();
                var deadline = System.Diagnostics.Stopwatch.StartNew();
                // Waits until the transport is neither listening nor shutting down, throwing
                // TimeoutException after 2 seconds; the finally still releases the lock.
                while (driver.Available && (driver.Listening || driver.ShuttingDown))
                {
                    if (deadline.Elapsed.TotalSeconds >= 2)
                        throw new TimeoutException("Unity Transport did not stop");
                    await Task.Delay(20);
                }
            }
            finally
            {
                lifecycle.Release();
            }
        }
    }
}
