/*
 * Keeps a per-account save of forge jobs on disk and drives forge requests, either against a local
 * HTTP service or through the SyrinorCloud account path. The Instance getter rebuilds the client
 * whenever the account key or account revision changes, and each new client reloads its JSON save
 * file. Refresh, Tick and Submit fetch job lists, fold them into Save through Merge, and write
 * them back with Persist, which goes through a temporary file. Deliver downloads an asset and its
 * textures and puts the relic on the local shelf. Busy keeps request sequences from overlapping,
 * and Changed tells listeners that state has moved.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

// Client for forged relics: a local development runtime, or the signed-in cloud account path.
namespace Torrinex
{
    public sealed partial class Syrinoring
    {
        /// <summary>
        /// Cached client, plus the account key and revision it was built for.
        /// </summary>
        static Syrinoring instance;
        static string contextKey;
        static int contextRevision;
        public static Syrinoring Instance
        {
            get
            {
                // Cloud saves are keyed by the account key plus the player id, so each signed-in
                // player gets its own file; the local runtime always uses one fixed key.
                var key = SyrinorCloud.Enabled ? CastingCloudTransport.AccountKey + PlayFabAccount.Instance.PlayerId : CastingCloudTransport.LocalAccountKey;
                int revision = PlayFabAccount.Instance.Revision;
                // On the very first call contextKey is still null, so only the null instance
                // forces a build; after that, a new key or a new revision replaces the client.
                if (instance == null || (contextKey != null && contextKey != key) || contextRevision != revision)
                {
                    // The new client rereads the save from disk, so in-memory state such as Busy,
                    // token and Error starts over.
                    instance = new Syrinoring(Path.Combine(Application.persistentDataPath, CastingCloudTransport.AccountSavePrefix + key + CastingCloudTransport.AccountSaveSuffix));
                }

                // Recorded after the check, so the next call compares against the context of this
                // call.
                contextKey = key;
                contextRevision = revision;
                return instance;
            }
        }

        // The local forge service; TORRINEX_FORGE_URL points the casting hall at another one on this machine.
        static readonly string Url = Environment.GetEnvironmentVariable("TORRINEX_FORGE_URL") ?? "http://127.0.0.1:8808";
        /// <summary>
        /// The local runtime needs both a development context (editor, debug build, or a version
        /// string containing the matcher) and the command-line argument.
        /// </summary>
        public static bool LocalRequested => (Application.isEditor || Debug.isDebugBuild || Application.version.Contains(GameTerms.SyrinorDevelopmentVersionMatcher)) && Array.IndexOf(Environment.GetCommandLineArgs(), GameTerms.SyrinorLocalArgument) >= 0;
        /// <summary>
        /// In cloud mode this only depends on sign-in; otherwise the store must be a preview, no
        /// online room may be active, and the code must be in the editor or the local runtime must
        /// be requested.
        /// </summary>
        public static bool Enabled => SyrinorCloud.Enabled ? PlayFabAccount.Instance.SignedIn : ((Application.isEditor || LocalRequested) && OddmentStore.Current.IsPreview && !OnlineRoom.Active);

        public SyrinorSave Save { get; private set; }
        /// <summary>
        /// The list is reversed before the stable descending sort, so jobs with equal created
        /// values come out latest-added first; with A and B both at 5 and C at 7, added in that
        /// order, the result is C, B, A.
        /// </summary>
        public SyrinorJob[] History => Save.jobs.AsEnumerable().Reverse().OrderByDescending(j => j.created).ToArray();
        /// <summary>
        /// Null when no job carries the saved selectedId, including when selectedId is unset.
        /// </summary>
        public SyrinorJob Selected => Save.jobs.FirstOrDefault(j => j.id == Save.selectedId);
        public Oddment SelectedItem => Selected != null ? OddmentStore.Current.Find(GameTerms.SyrinorAssetPrefix + Selected.id) : null;
        public bool Busy { get; private set; }
        public bool Connected { get; private set; }
        public string Error { get; private set; }
        public SyrinorAvailability Availability { get; private set; }
        public event Action Changed;
        /// <summary>
        /// A request id was saved but no merged job answers it yet, meaning the submission's
        /// outcome is unknown.
        /// </summary>
        public bool Unresolved => !string.IsNullOrEmpty(Save.requestId) && !Save.jobs.Any(j => j.requestId == Save.requestId);
        public bool Active => Save.jobs.Any(j => j.status == GameTerms.SyrinorForming) || Unresolved;
        public bool PlacementPending => Save.jobs.Any(j => j.placementRequest?.status == GameTerms.SyrinorPlacementPending);
        readonly CastingRefreshSchedule refreshSchedule = new CastingRefreshSchedule();
        /// <summary>
        /// Session token from the local service, sent as a header on every POST.
        /// </summary>
        string token;
        readonly string path;
        /// <summary>
        /// Set when the save could not be read; it stops Persist, Refresh and Tick.
        /// </summary>
        bool loadFailed;

        /// <summary>
        /// Starts from an empty save. When the file parses to null, the throw happens before
        /// assignment, so Save keeps the fresh object.
        /// </summary>
        public Syrinoring(string path)
        {
            this.path = path;
            Save = new SyrinorSave();
            try
            {
                if (File.Exists(path))
                {
                    Save = JsonUtility.FromJson<SyrinorSave>(File.ReadAllText(path)) ?? throw new IOException();
                }

                // Older or partial saves may lack the job list; ensuring it here lets the rest of
                // the class use Save.jobs without null checks.
                Save.jobs ??= new System.Collections.Generic.List<SyrinorJob>();
            }
            catch (Exception)
            {
                Error = GameTerms.SyrinorLocalSaveRecoveryFailure;
                loadFailed = true;
            }
        }

        public void Persist()
        {
            // Refusing to write keeps the unreadable file from being overwritten with the empty
            // save.
            if (loadFailed) throw new IOException(Error);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The full JSON goes to a temporary file first, and the next step swaps it in, keeping
            // the previous file as a backup.
            File.WriteAllText(path + GameTerms.TemporaryProtectedSaveSuffix, JsonUtility.ToJson(Save, true));
            if (File.Exists(path)) File.Replace(path + GameTerms.TemporaryProtectedSaveSuffix, path, path + GameTerms.LocalSaveBackupSuffix);
            else File.Move(path + GameTerms.TemporaryProtectedSaveSuffix, path);
        }

        /// <summary>
        /// Unlike the Mark methods, a failed write reaches the caller here.
        /// </summary>
        public void Draft(string value)
        {
            Save.draft = value;
            Persist();
        }

        public void MarkHallStorySeen()
        {
            if (Save.hasSeenHallStory) return;
            Save.hasSeenHallStory = true;
            // The flag stays set in memory even if the write fails, so the story is not shown
            // again this session.
            try { Persist(); } catch (IOException) { }
        }

        public void MarkHallBookRead()
        {
            if (Save.hasReadHallBook) return;
            Save.hasReadHallBook = true;
            try { Persist(); } catch (IOException) { }
        }

        /// <summary>
        /// Write errors propagate, and Changed is then not raised.
        /// </summary>
        public void Select(string id)
        {
            Save.selectedId = id;
            Persist();
            Changed?.Invoke();
        }

        // Remembers the failed job whose failure the player has already seen.
        public void MarkFailureSeen(string id)
        {
            // Repeated calls for the same id skip the disk write.
            if (Save.failureSeenId == id) return;
            Save.failureSeenId = id;
            try { Persist(); } catch (IOException) { }
        }

        /// <summary>
        /// True only when the selected job ended in one of the two failure statuses and its id is
        /// the one marked as seen.
        /// </summary>
        public bool SelectedFailureSeen => Selected != null && (Selected.serverStatus == GameTerms.SyrinorBackendFailure || Selected.serverStatus == GameTerms.SyrinorRepeatedFailure) && Selected.id == Save.failureSeenId;

        /// <summary>
        /// Delivery needs a complete job that has a mesh and is at the downloaded stage.
        /// </summary>
        public static bool CanDeliver(SyrinorJob job) => job != null && job.status == GameTerms.SyrinorComplete && job.hasMesh && job.stage == GameTerms.SyrinorDownloaded;

        /// <summary>
        /// Sends a GET when body is null and a POST with a JSON body otherwise; responses are
        /// capped at max bytes, which defaults to 1 MiB.
        /// </summary>
        async Task<byte[]> Request(string route, object body = null, int max = 1024 * 1024)
        {
            if (!Enabled) throw new InvalidOperationException(GameTerms.SyrinorLocalRuntimeUnavailableFailure);
            var url = Url + route;
            using var request = new UnityWebRequest(url, body == null ? UnityWebRequest.kHttpVerbGET : UnityWebRequest.kHttpVerbPOST);
            request.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest.timeout is in seconds.
            request.timeout = 30;
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                request.SetRequestHeader(GameTerms.HttpContentTypeHeader, GameTerms.JsonContentType);
                request.SetRequestHeader(CastingCloudTransport.VersionHeader, Url);
                request.SetRequestHeader(CastingCloudTransport.TokenHeader, token);
            }

            var operation = request.SendWebRequest();
            // Polls once per Task.Yield continuation and aborts as soon as the received byte count
            // passes the cap, without waiting for the whole body.
            while (!operation.isDone)
            {
                if (request.downloadedBytes > (ulong)max)
                {
                    request.Abort();
                    throw new IOException(GameTerms.SyrinorResponseTooLargeFailure);
                }
                await Task.Yield();
            }

            // On failure the body is tried as a JSON error object; if it does not parse or has no
            // error field, the fallback message is thrown.
            if (request.result != UnityWebRequest.Result.Success)
            {
                var text = request.downloadHandler.text;
                var message = GameTerms.RequestFailedFallback;
                try { message = JsonUtility.FromJson<SyrinorError>(text)?.error ?? message; } catch { }
                throw new IOException(message);
            }
            // The loop can end between checks, so the final size is checked again.
            if (request.downloadedBytes > (ulong)max) throw new IOException(GameTerms.SyrinorResponseTooLargeFailure);
            return request.downloadHandler.data;
        }

        /// <summary>
        /// Uses Request's default 1 MiB cap and decodes the reply as UTF-8 JSON.
        /// </summary>
        async Task<T> Json<T>(string route, object body = null) => JsonUtility.FromJson<T>(Encoding.UTF8.GetString(await Request(route, body)));

        /// <summary>
        /// Rejects null jobs and ids that SyrinorAsset.SafeId does not accept, since ids later
        /// become file directories and routes.
        /// </summary>
        public void Merge(SyrinorJob job)
        {
            if (job == null || !SyrinorAsset.SafeId(job.id)) throw new IOException(GameTerms.SyrinorInvalidResponseFailure);
            // An ordered job is shown locally as forming and marked downloaded, while its real
            // server status is kept in serverStatus.
            if (job.status == GameTerms.SyrinorOrdered) { job.serverStatus = GameTerms.SyrinorOrdered; job.status = GameTerms.SyrinorForming; job.stage = GameTerms.SyrinorDownloaded; }
            var index = Save.jobs.FindIndex(j => j.id == job.id);
            // Replaces an existing job but ORs in the old revealed flag, so a reveal seen locally
            // is never lost to a server copy that lacks it.
            if (index >= 0) { job.revealed |= Save.jobs[index].revealed; Save.jobs[index] = job; } else Save.jobs.Add(job);
            // The job answering the pending request becomes selected when it is new, or while it
            // is still forming.
            if (!string.IsNullOrEmpty(Save.requestId) && job.requestId == Save.requestId && (index < 0 || job.status == GameTerms.SyrinorForming)) Save.selectedId = job.id;
        }

        // A finished relic that is on the shelf but not yet received comes
        // first; otherwise the job still forming.
        public SyrinorJob Pending => Save.jobs.FirstOrDefault(j => j.status == GameTerms.SyrinorComplete && !Received(j) && OddmentStore.Current.Find(GameTerms.SyrinorAssetPrefix + j.id) != null) ?? Save.jobs.FirstOrDefault(j => j.status == GameTerms.SyrinorForming);

        /// <summary>
        /// Received if revealed locally or if the shelf item carries castRevealed.
        /// </summary>
        public bool Received(SyrinorJob job) => job != null && (job.revealed || OddmentStore.Current.Find(GameTerms.SyrinorAssetPrefix + job.id)?.castRevealed == true);

        /// <summary>
        /// Some finished job has a shelf item that has not been received yet.
        /// </summary>
        public bool Ready => Save.jobs.Any(j => j.status == GameTerms.SyrinorComplete && !Received(j) && OddmentStore.Current.Find(GameTerms.SyrinorAssetPrefix + j.id) != null);
        /// <summary>
        /// Priority runs: ready relic, then nothing active, then no connection, otherwise still
        /// forming.
        /// </summary>
        public string Notice => Ready ? GameTerms.SyrinorForgeReadyNotice : (!Active ? GameTerms.SyrinorAtHandNotice : (!Connected ? GameTerms.SyrinorConnectionUnavailableNotice : GameTerms.SyrinorStillForming));

        // Reconciles the signed-in item list into local receipts. A profile
        // object that was already applied is skipped.
        bool ApplyCloudProfile()
        {
            var profile = SyrinorCloud.Profile;
            // The reference check means the same profile object is folded only once; a profile
            // without a quote is ignored.
            if (profile.quote == null || ReferenceEquals(profile, appliedCloudProfile)) return false;
            Save.readyEmail = profile.readyEmail;
            foreach (var j in profile.items) Merge(j);
            // Copies local revealed flags onto matching cloud items, so a reveal made before the
            // profile arrived still shows.
            foreach (var item in SyrinorCloud.Items) item.castRevealed = item.castRevealed || Save.jobs.Any(j => j.id == item.castAsset && j.revealed);
            PlayFabShopInventory.Instance.ApplyCastingOwnership();
            // After merging, local jobs missing from the profile are dropped, so the profile alone
            // decides which jobs remain.
            Save.jobs.RemoveAll(j => !profile.items.Any(x => x.id == j.id));
            Availability = new SyrinorAvailability { canGenerate = profile.quote.enabled };
            Persist();
            // Recorded only after Persist succeeds, so a failed write lets the next Tick fold the
            // same profile again.
            appliedCloudProfile = profile;
            Connected = true; Error = null;
            return true;
        }

        // Merges only the placement fields of ordered jobs that are already
        // known locally.
        public void MergePlacementStatus(CastingCloudProfile profile)
        {
            if (profile?.items == null) return;
            foreach (var next in profile.items)
            {
                // Only ordered jobs carry placement data worth copying.
                if (next?.status != GameTerms.SyrinorOrdered) continue;
                var local = Save.jobs.FirstOrDefault(j => j.id == next.id);
                // Unknown jobs are skipped here; adding jobs is left to ApplyCloudProfile.
                if (local == null) continue;
                local.placementRequest = next.placementRequest;
                local.placement = next.placement;
            }
            // Writes even when no job changed.
            Persist();
        }

        /// <summary>
        /// Last profile objects folded in, compared by reference only.
        /// </summary>
        CastingCloudProfile appliedPlacementStatus, appliedCloudProfile;
        /// <summary>
        /// Unscaled time before which Tick will not try the cloud fold again.
        /// </summary>
        double nextCloudSyncAttempt;

        /// <summary>
        /// Like ApplyCloudProfile, skips a status without a quote or one already applied.
        /// </summary>
        void ApplyPlacementStatus()
        {
            var status = SyrinorCloud.PlacementStatus;
            if (status.quote == null || ReferenceEquals(status, appliedPlacementStatus)) return;
            MergePlacementStatus(status);
            appliedPlacementStatus = status;
        }

        public async Task Refresh(bool costsAttempt = true)
        {
            // Returns at once while another sequence runs, in any disabled state, or after a
            // failed load.
            if (Busy || !Enabled || loadFailed) return;
            Busy = true;
            var succeeded = false;
            try
            {
                // In cloud mode the cloud refresh replaces the whole local session flow below.
                if (SyrinorCloud.Enabled)
                {
                    try
                    {
                        await SyrinorCloud.Refresh();
                        ApplyCloudProfile();
                        succeeded = true;
                    }
                    finally { ApplyPlacementStatus(); }
                    // The outer finally still runs, so Busy is cleared and the schedule is told.
                    return;
                }

                // The local session supplies the token, availability and current job list.
                var session = await Json<SyrinorSession>(GameTerms.SyrinorSessionRouteValue);
                token = session.token; Availability = session.availability; Connected = true;
                // Follow known jobs and the job of the request still in flight.
                foreach (var j in session.items ?? Array.Empty<SyrinorJob>())
                    if (Save.jobs.Any(l => l.id == j.id) ||
                        (!string.IsNullOrEmpty(Save.requestId) && j.requestId == Save.requestId)) Merge(j);
                Persist();
                // Runs over a snapshot; each Deliver first checks files already on disk, so
                // delivered jobs are mostly only re-verified.
                foreach (var job in Save.jobs.Where(CanDeliver).ToArray()) await Deliver(job);
                Error = null;
                succeeded = true;
            }
            catch (Exception e)
            {
                // Any failure, including a failed delivery, marks the client as disconnected.
                Connected = false; Error = e.Message;
            }
            finally
            {
                Busy = false;
                // A check the player asked for does not add to the failure backoff.
                if (costsAttempt || succeeded) refreshSchedule.Completed(Time.unscaledTimeAsDouble, succeeded);
                // Raised whether the refresh succeeded or not.
                Changed?.Invoke();
            }
        }

        // Folding the cloud profile only does work once the profile object
        // actually changed; a failure waits ten seconds before the next try.
        public void Tick()
        {
            // Same guards as Refresh, and Busy also defers the cloud fold while a request runs.
            if (!Enabled || Busy || loadFailed) return;
            if (SyrinorCloud.Enabled && Time.unscaledTimeAsDouble >= nextCloudSyncAttempt)
            {
                try
                {
                    ApplyPlacementStatus();
                    if (ApplyCloudProfile())
                    {
                        // A fresh cloud profile counts as a successful refresh for scheduling
                        // purposes.
                        refreshSchedule.Completed(Time.unscaledTimeAsDouble, true);
                        Changed?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Connected = false; Error = e.Message;
                    nextCloudSyncAttempt = Time.unscaledTimeAsDouble + 10;
                    refreshSchedule.Completed(Time.unscaledTimeAsDouble, false);
                }
            }
            // Refresh is not awaited, but it sets Busy before its first await, so the next Tick
            // returns early until it finishes.
            if (refreshSchedule.Due(Time.unscaledTimeAsDouble, Active || PlacementPending)) Refresh();
        }

        /// <summary>
        /// Confirms the quote as it stands now; if Refresh inside StartConfirmed brings a different
        /// price or version, the check there stops the start.
        /// </summary>
        public Task Start() => StartConfirmed(SyrinorCloud.Profile.quote?.price, SyrinorCloud.Profile.quote?.version, false, SyrinorCloud.Profile.quote?.purchasedOnly ?? false);

        public Task StartPaid(int price, string version, bool purchasedOnly = false) => StartConfirmed(price, version, false, purchasedOnly);

        /// <summary>
        /// Only verified administrators in cloud mode may skip payment.
        /// </summary>
        public bool CanOverridePayment => SyrinorCloud.Enabled && PlayFabAccount.Instance.VerifiedAdmin;
        /// <summary>
        /// A test source picks the test route; otherwise requests without payment use the paid
        /// submission route and all others the purchase route.
        /// </summary>
        public string SubmissionRoute => string.IsNullOrEmpty(Save.requestTestSource) ? (Save.requestWithoutPayment ? GameTerms.SyrinorPaidSubmissionRoute : CastingCloudTransport.PurchaseRoute) : GameTerms.SyrinorTestSubmissionRoute;

        public Task StartWithoutPayment(string version) => StartConfirmed(0, version, true, false);

        // Administrator test: resubmits the blurb of a finished job without payment.
        public async Task StartTest(string sourceId)
        {
            // Administrator status is checked before and again after the refresh.
            if (!CanOverridePayment) { Error = GameTerms.SyrinorTestAdministratorFailure; Changed?.Invoke(); return; }
            if (Busy || Active) return;
            await Refresh();
            if (!Connected || Active || !CanOverridePayment) return;
            // The source must be a job that could be delivered, so its blurb is a finished one.
            var job = Save.jobs.FirstOrDefault(j => j.id == sourceId && CanDeliver(j));
            if (job == null) { Error = GameTerms.SyrinorFabricationRecordUnavailableFailure; Changed?.Invoke(); return; }
            // These fields make SubmissionRoute choose the test route and send no price or terms.
            Save.requestTestSource = sourceId; Save.requestWithoutPayment = true;
            Save.requestPurchasedOnly = false; Save.expectedPrice = 0; Save.termsVersion = null;
            Save.requestId = System.Guid.NewGuid().ToString(); Save.requestBlurb = job.blurb;
            // Saving the request id before submitting lets Unresolved and ReconcileSubmission
            // recover it if the reply is lost.
            Persist(); await Submit();
        }
        async Task StartConfirmed(int? confirmedPrice, string confirmedVersion, bool withoutPayment = false, bool purchasedOnly = false)
        {
            if (withoutPayment && !CanOverridePayment) { Error = GameTerms.SyrinorVerifiedAdministratorFailure; Changed?.Invoke(); return; }
            // Nothing starts without a valid draft, while busy, while a job is active, or when
            // disabled.
            if (Busy || Active || !ValidPrompt(Save.draft) || !Enabled) return;
            await Refresh();
            // After the refresh, an administrator start needs an enabled admin quote, and any
            // other start needs canGenerate.
            if (!Connected || Active || (withoutPayment ? SyrinorCloud.Profile.adminQuote?.enabled != true : Availability?.canGenerate != true)) return;
            // Re-check after Refresh, since the administrator state may have changed meanwhile.
            if (withoutPayment && !CanOverridePayment) { Error = GameTerms.SyrinorVerifiedAdministratorFailure; Changed?.Invoke(); return; }
            var quote = withoutPayment ? SyrinorCloud.Profile.adminQuote : SyrinorCloud.Profile.quote;
            // A confirmed price cannot command a different visible price.
            if (SyrinorCloud.Enabled && (confirmedPrice != quote?.price || confirmedVersion != quote?.version)) { Error = GameTerms.SyrinorCandleChangedException; Changed?.Invoke(); return; }
            // A quote limited to purchases can only be used when the caller passes purchasedOnly.
            if (SyrinorCloud.Enabled && !withoutPayment && !purchasedOnly && quote.purchasedOnly) { Error = GameTerms.SyrinorHallPurchaseFailure; Changed?.Invoke(); return; }
            // The non-short-circuit & just combines two bools here; purchasedOnly is kept only for
            // paying requests.
            Save.requestWithoutPayment = withoutPayment; Save.requestPurchasedOnly = !withoutPayment & purchasedOnly; Save.requestTestSource = null;
            if (SyrinorCloud.Enabled)
            {
                Save.expectedPrice = quote.price; Save.termsVersion = quote.version;
            }
            // Every start gets a new GUID, and the trimmed draft is frozen as the request blurb.
            Save.requestId = System.Guid.NewGuid().ToString(); Save.requestBlurb = Save.draft.Trim();
            // Persisted before sending, so if the app stops mid-request, Unresolved stays true and
            // the same request id is sent again later.
            Persist();
            await Submit();
        }

        // Submits again a request whose job never arrived.
        public async Task ReconcileSubmission()
        {
            // Only runs when a saved request id still has no answering job.
            if (Busy || !Unresolved) return;
            await Refresh();
            // Submit reuses the saved request id and blurb, so a request that did arrive can be
            // matched to its earlier order.
            if (Connected && Unresolved) await Submit();
        }

        async Task Submit()
        {
            // Error is cleared and Changed raised so a waiting state shows before the network
            // call.
            Busy = true; Error = null; Changed?.Invoke();
            try
            {
                SyrinorJob job;
                if (SyrinorCloud.Enabled)
                    job = await SyrinorCloud.Json<SyrinorJob>(SubmissionRoute, new CastingPurchase { requestId = Save.requestId, blurb = Save.requestBlurb ?? Save.draft.Trim(), expectedPrice = Save.expectedPrice, version = Save.termsVersion, sourceId = Save.requestTestSource, purchasedOnly = Save.requestPurchasedOnly });
                else job = await Json<SyrinorJob>(GameTerms.SyrinorStartRoutePublic, new SyrinorStart { requestId = Save.requestId, blurb = Save.requestBlurb ?? Save.draft.Trim() });
                // The cloud's intermediate statuses all collapse to the single local forming
                // status.
                if (SyrinorCloud.Enabled && new[] { GameTerms.SyrinorAccepted, GameTerms.SyrinorReviewing, GameTerms.SyrinorCheckingFulfillment, GameTerms.SyrinorWaitingForStitch, GameTerms.SyrinorBuilding, GameTerms.SyrinorVerifying }.Contains(job.status)) job.status = GameTerms.SyrinorForming;
                Merge(job); Persist();
                if (SyrinorCloud.Enabled)
                {
                    // Ownership is refreshed and profile items are merged again so the new order
                    // shows up in the inventory.
                    await PlayFabShopInventory.Instance.RefreshAsync();
                    foreach (var j in SyrinorCloud.Profile.items) Merge(j);
                    Persist();
                }
            }
            catch (CastingRequestException e)
            {
                // Only a request that provably created no order is dropped.
                if (e.NoOrderCreated)
                {
                    // Clearing the id ends Unresolved, so the draft can be submitted as a new
                    // request.
                    Save.requestId = null;
                    Save.requestBlurb = null;
                    Persist();
                }
                // Otherwise keep the attempt: Unresolved submits it again on return.
                Error = e.Message;
            }
            catch (Exception e) { Error = e.Message; }
            finally { Busy = false; Changed?.Invoke(); }
        }

        // Local runtime only: fetches an already finished job and delivers it.
        public async Task UseExisting(string id)
        {
            // Local runtime only; the cloud path has no such route.
            if (Busy || Active || !Enabled || SyrinorCloud.Enabled) return;
            Busy = true;
            try
            {
                var job = await Json<SyrinorJob>(GameTerms.SyrinorJobRoute + id);
                // Only a job that can be delivered is accepted; anything else is reported through
                // Error.
                if (!CanDeliver(job)) throw new IOException(GameTerms.SyrinorArtworkUnrecordedFailure);
                Merge(job); Save.selectedId = id; Persist(); await Deliver(job); Error = null;
            }
            catch (Exception e) { Error = e.Message; }
            // Every exception is caught above, so Busy is always cleared here.
            Busy = false; Changed?.Invoke();
        }

        // Downloads the asset description and the textures it names, unless
        // an earlier download still verifies, then puts the relic on the
        // local shelf.
        async Task Deliver(SyrinorJob job)
        {
            // Protected files for a job live in a directory named after its id.
            var directory = SyrinorAsset.DirectoryFor(job.id);
            var complete = false;
            try
            {
                // Reads the stored asset description and validates every distinct non-empty
                // texture it names; invalid data or an I/O error leaves complete false and forces
                // a fresh download.
                foreach (var name in SyrinorAsset.Parse(Encoding.UTF8.GetString(ProtectedContent.Read(directory, job.id, GameTerms.JourneyFileName))).Parts.Select(p => p.texture).Where(p => !string.IsNullOrEmpty(p)).Distinct())
                {
                    SyrinorAsset.ValidateTexture(ProtectedContent.Read(directory, job.id, name));
                }
                complete = true;
            }
            catch (System.IO.InvalidDataException) { }
            catch (System.IO.IOException) { }
            if (!complete)
            {
                // The asset is capped at 16 MiB and each texture at 12 MiB.
                var asset = await Request(GameTerms.SyrinorAssetDirectoryRoute + job.id + "/asset", null, 16 * 1024 * 1024);
                var mesh = SyrinorAsset.Parse(Encoding.UTF8.GetString(asset));
                Directory.CreateDirectory(directory);
                foreach (var name in mesh.Parts.Select(p => p.texture).Where(p => !string.IsNullOrEmpty(p)).Distinct()) ProtectedContent.Write(directory, job.id, name, await Request(GameTerms.SyrinorAssetDirectoryRoute + job.id + GameTerms.SyrinorTextureRoutePrefix + name, null, 12 * 1024 * 1024));
                // The description is written last, so an interrupted download leaves no
                // description and the check above fails next time.
                ProtectedContent.Write(directory, job.id, GameTerms.JourneyFileName, asset);
            }
            // A shelf card is created only once per job.
            if (OddmentStore.Local.Find(GameTerms.SyrinorAssetPrefix + job.id) == null)
            {
                // Titles are cleaned and limited to 48 characters, with a default when the job has
                // none.
                var card = new Oddment { id = GameTerms.SyrinorAssetPrefix + job.id, castAsset = job.id, title = CollectorRecipes.Clean(job.title ?? GameTerms.CastingCloudDefaultTitle, 48), slot = GameTerms.SyrinorShelfSlotValue, recipe = GameTerms.CastingRecipeName, color = GameTerms.SyrinorProducedColor, origin = GameTerms.SyrinorProducedOrigin, description = GameTerms.SyrinorProducedDescription, inscription = job.blurb, createdUtc = System.DateTime.UtcNow.ToString(GameTerms.SyrinorRoundTripTimeFormat), castPlacement = new SyrinorPlacement() };
                var issue = OddmentStore.Local.ReceiveSyrinor(card);
                // The store's returned message is used as the error whenever the card did not end
                // up owned.
                if (!OddmentStore.Local.Owns(card.id)) throw new IOException(issue);
            }
        }

        // Marks the selected relic as received, in the cloud or on the local shelf.
        public async Task Reveal()
        {
            var job = Selected;
            var item = SelectedItem;
            // Does nothing without a selected job that has a shelf item.
            if (job == null || item == null) return;
            try
            {
                if (SyrinorCloud.Enabled) await SyrinorCloud.Json<SyrinorError>(GameTerms.SyrinorRevealRoute, new CastingAssetRequest { id = job.id });
                else
                {
                    var issue = OddmentStore.Local.RevealSyrinor(item.id);
                    // The local store reports success by setting castRevealed; otherwise its
                    // message becomes the error.
                    if (!OddmentStore.Local.Find(item.id).castRevealed) throw new IOException(issue);
                }
                var local = Save.jobs.FirstOrDefault(j => j.id == job.id);
                // Sets the job flag that Merge keeps sticky and ApplyCloudProfile copies to cloud
                // items.
                if (local != null) local.revealed = true;
                item.castRevealed = true;
                Persist();
                Error = null;
            }
            catch (Exception e) { Error = e.Message; }
            Changed?.Invoke();
        }

        public async Task SetReadyEmail(bool enabled)
        {
            // The cloud call comes first, so if it throws, the local flag is unchanged and the
            // exception reaches the caller.
            if (SyrinorCloud.Enabled) await SyrinorCloud.Json<SyrinorError>(GameTerms.SyrinorEmailPreferenceRoute, new CastingEmailPreference { readyEmail = enabled });
            Save.readyEmail = enabled;
            Persist();
            Changed?.Invoke();
        }

        // Moves the selected relic to a new spot. In the cloud only a
        // requested placement succeeds at once; reserved and manually
        // reviewed requests leave a message instead.
        public async Task<bool> Place(SyrinorPlacement placement)
        {
            // Rejects invalid placements, or calls while busy or without a selected shelf item.
            if (Busy || SelectedItem == null || !placement.Valid) return false;
            Busy = true; Changed?.Invoke();
            if (SyrinorCloud.Enabled)
            {
                try
                {
                    var id = Selected.id;
                    // The copy is sent and also kept as the fallback when the reply omits a
                    // placement.
                    var requested = placement.Copy();
                    var reply = await SyrinorCloud.Json<CastingPlacementReply>(GameTerms.SyrinorPlacementRequestRoute, new CastingPlacementRequest { id = id, placement = requested });
                    // A reply without an id, or with a status outside the four known ones, is
                    // treated as malformed.
                    if (reply == null || string.IsNullOrEmpty(reply.id) || !new[] { GameTerms.SyrinorPlacementPending, GameTerms.SyrinorPlacementRequested, GameTerms.SyrinorPlacementManualReview, GameTerms.SyrinorPlacementReserved }.Contains(reply.status)) throw new IOException(GameTerms.SyrinorMalformedPlacementResponseException);
                    if (reply.placement == null) reply.placement = requested;
                    var local = Save.jobs.FirstOrDefault(j => j.id == id); if (local != null) local.placementRequest = reply;
                    Persist();
                    Error = null;
                    // Reserved and manual-review replies are stored but surfaced as messages, and
                    // the method returns false.
                    if (reply.status == GameTerms.SyrinorPlacementReserved) Error = GameTerms.SyrinorPlacementPurchaseRequired;
                    if (reply.status == GameTerms.SyrinorPlacementManualReview) Error = GameTerms.SyrinorPlacementManualReviewMessage;
                    return reply.status == GameTerms.SyrinorPlacementRequested;
                }
                catch (Exception e)
                {
                    Error = e.Message; return false;
                }
                finally { Busy = false; Changed?.Invoke(); }
            }

            try
            {
                // Placement may run before any Refresh, so a session token is fetched if none is
                // held yet.
                if (string.IsNullOrEmpty(token))
                {
                    var session = await Json<SyrinorSession>(GameTerms.SyrinorSessionRouteValue);
                    token = session.token;
                }
                await Json<SyrinorError>(GameTerms.SyrinorLocalPlacementRoute, new SyrinorLook { itemId = Selected.id, placement = placement });
                // The shelf is updated only after the service accepted the placement; any result
                // other than placed becomes the error.
                var result = OddmentStore.Local.PlaceSyrinor(SelectedItem.id, placement);
                if (result != GameTerms.SyrinorPlaced) throw new IOException(result);
                Error = null; return true;
            }
            catch (Exception e)
            {
                Error = e.Message; return false;
            }
            finally { Busy = false; Changed?.Invoke(); }
        }
    }
}
