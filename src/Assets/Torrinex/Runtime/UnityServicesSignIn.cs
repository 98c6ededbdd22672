/*
 * Makes concurrent callers share one services initialization and sign-in attempt for the same
 * profile and account. EnsureAsync starts a new attempt when none exists, the last one has
 * finished, or the current profile or account differs from the running attempt's. A new attempt
 * first waits for the previous one to settle, whatever its outcome. After each await, the attempt
 * and each caller recheck the profile and account and turn any change into cancellation. A
 * caller's token only ends that caller's wait, never the shared attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torrinex
{
    // Shares one services initialization and one login attempt by concurrent sessions.
    internal sealed class UnityServicesSignIn
    {
        private readonly Func<Task> initialize;
        private readonly Func<Task> signIn;
        private readonly Func<bool> authorized;
        private readonly Func<string> profile;
        private readonly Func<object> account;
        /// <summary>
        /// The shared attempt, together with the profile and the account it was started for.
        /// </summary>
        private Task pending;
        private string pendingProfile;
        private object pendingAccount;
        public UnityServicesSignIn(
            Func<Task> initialize,
            Func<bool> authorized,
            Func<Task> signIn,
            Func<string> profile,
            Func<object> account)
        {
            this.initialize = initialize;
            this.authorized = authorized;
            this.signIn = signIn;
            this.profile = profile;
            this.account = account;
        }
        public Task EnsureAsync(CancellationToken cancellation = default)
        {
            cancellation.ThrowIfCancellationRequested();
            string owner = profile();
            object subject = account();
            // The account is compared by reference, so an equal but distinct object still starts a
            // new attempt.
            if (pending == null || pending.IsCompleted ||
                !string.Equals(pendingProfile, owner, StringComparison.Ordinal) ||
                pendingAccount != subject)
            {
                TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
                Task previous = pending;
                pending = completion.Task;
                pendingProfile = owner;
                pendingAccount = subject;
                // Not awaited: the result reaches callers only through completion.
                SignIn(completion, owner, subject, previous);
            }
            return AwaitCurrent(pending, owner, subject, cancellation);
        }
        private async Task SignIn(
            TaskCompletionSource<bool> completion,
            string wantedProfile,
            object wantedAccount,
            Task previous)
        {
            try
            {
                // WhenAny on one task finishes when previous does and never throws, so an earlier
                // failure does not stop this attempt.
                if (previous != null) await Task.WhenAny(previous);
                await initialize();
                // Throws OperationCanceledException if the profile or account changed while
                // initializing; the catch below turns that into a cancelled attempt.
                Current(wantedProfile, wantedAccount);
                if (!authorized()) await signIn();
                Current(wantedProfile, wantedAccount);
                if (!authorized()) throw new InvalidOperationException("cannot obtain services");
                completion.TrySetResult(true);
            }
            catch (OperationCanceledException)
            {
                completion.TrySetCanceled();
            }
            catch (Exception exception)
            {
                completion.TrySetException(exception);
                // Reading Exception marks the fault as observed, so nothing is reported as
                // unobserved when no caller awaits this task.
                _ = completion.Task.Exception;
            }
        }
        private async Task AwaitCurrent(
            Task operation,
            string wantedProfile,
            object wantedAccount,
            CancellationToken cancellation)
        {
            if (cancellation.CanBeCanceled)
            {
                TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>();
                using CancellationTokenRegistration registration = cancellation.Register(
                    delegate { stopped.TrySetResult(true); });
                // If the token fires first, this caller stops waiting while the shared attempt
                // keeps running.
                Task first = await Task.WhenAny(operation, stopped.Task);
                if (!ReferenceEquals(first, operation)) cancellation.ThrowIfCancellationRequested();
            }
            await operation;
            cancellation.ThrowIfCancellationRequested();
            // Guards against the profile or account changing after the shared attempt succeeded.
            Current(wantedProfile, wantedAccount);
        }
        private void Current(string wantedProfile, object wantedAccount)
        {
            if (!string.Equals(profile(), wantedProfile, StringComparison.Ordinal) ||
                account() != wantedAccount)
            {
                throw new OperationCanceledException("services changed");
            }
        }
    }
}
