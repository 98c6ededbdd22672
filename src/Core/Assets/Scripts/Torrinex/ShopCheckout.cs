/*
 * Talks to the game server's Sparks top-up endpoints and turns their answers into checkout state.
 * Request<T> sends a GET or POST authorized with the signed-in session ticket and parses the JSON
 * reply into one of the serializable reply classes. PaymentState maps an order's status string to
 * a SparksPaymentState, which Finished, Loading and PaymentMessage then classify and describe. The
 * quote checks bound any amount the player types, and TrustedUrl checks a checkout link against
 * one fixed https host.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Torrinex
{
    /// <summary>
    /// Carries the HTTP status of a failed or oversized response, while the message stays the same
    /// transport key used when the account changes mid-request.
    /// </summary>
    public sealed class SparksRequestException : InvalidOperationException
    {
        readonly long status;
        public long StatusCode { get { return status; } }
        public SparksRequestException(long statusCode) : base("transport.unavailable") { status = statusCode; }
    }

    /// <summary>
    /// Plain field containers for JsonUtility, which reads and writes only public fields, so these
    /// field names must match the server's JSON keys.
    /// </summary>
    [Serializable] public sealed class SparksConsent { public string accept; }
    [Serializable] public sealed class SparksQuote
    {
        public bool enabled, sandbox, taxRequired, adultConfirmationRequired;
        public string provider, version, legalUrl;
        public int minSparks, maxSparks;
        public SparksConsent consent;
    }
    [Serializable] public sealed class SparksCheckoutRequest
    {
        public string currency = "USD", provider = "stripe", paymentMode = "sandbox", requestId, version;
        public int sparks, expectedMinor;
        public bool accept = true;
    }
    [Serializable] public sealed class SparksCheckoutReply
    {
        // The status of a new order that still waits for the player's payment at its checkout URL.
        public const string Paid = "unpaid";
        public string id, url, status;
    }
    [Serializable] public sealed class SparksReceipt { public string orderId, status; }
    [Serializable] public sealed class SparksEligibility { public bool eligible; }
    [Serializable] public sealed class SparksAttestation { public string version; public bool adult = true; }

    public static class ShopCheckout
    {
        /// <summary>
        /// Matching is exact and case-sensitive, so "Received" and "Credited" match only with a
        /// capital letter, and null or any unlisted status falls to Pending.
        /// </summary>
        public static SparksPaymentState PaymentState(string status)
        {
            switch (status)
            {
                case "refunded": case "reversed": return SparksPaymentState.Reversed;
                case "paid": case "Received": case "processing": return SparksPaymentState.Confirming;
                case "Credited": return SparksPaymentState.Syncing;
                case "cancelled": case "disputed": case "rejected": case "chargeback": case "failed": return SparksPaymentState.Review;
                default: return SparksPaymentState.Pending;
            }
        }

        /// <summary>
        /// Only Ready and Reversed end the flow; every other state counts as unfinished.
        /// </summary>
        public static bool Finished(SparksPaymentState state)
        {
            return state == SparksPaymentState.Ready || state == SparksPaymentState.Reversed;
        }

        public static bool Loading(SparksPaymentState state)
        {
            return state == SparksPaymentState.Checking || state == SparksPaymentState.Confirming || state == SparksPaymentState.Syncing;
        }

        public static string PaymentMessage(SparksPaymentState state)
        {
            switch (state)
            {
                case SparksPaymentState.CheckoutOpen: return "shop.checkout.in_browser";
                case SparksPaymentState.Checking: return "shop.checkout.checking";
                case SparksPaymentState.Confirming: return "shop.checkout.confirming";
                case SparksPaymentState.Syncing: return "shop.checkout.syncing";
                case SparksPaymentState.Ready: return "shop.checkout.ready";
                case SparksPaymentState.ConnectionIssue: return "shop.checkout.connection_issue";
                case SparksPaymentState.SyncDelayed: return "shop.checkout.sync_delayed";
                case SparksPaymentState.Review: return "shop.checkout.review";
                case SparksPaymentState.Reversed: return "shop.checkout.reversed";
                // Pending and any state without its own case share the confirming key.
                default: return "shop.checkout.confirming";
            }
        }

        public static async Task<T> Request<T>(string path, object body = null)
        {
            // The revision is read before sending; if it changes while the request is in flight,
            // the reply belongs to another sign-in and is thrown away below.
            var account = PlayFabAccount.Instance;
            int revision = account.Revision;
            if (!account.SignedIn) throw new InvalidOperationException("profile.sparks.unavailable");
            string address = Server.BaseUrl + "/" + path;
            // A body makes the call a POST carrying that body as UTF-8 JSON; without one it is a
            // GET.
            string method = body == null ? UnityWebRequest.kHttpVerbGET : UnityWebRequest.kHttpVerbPOST;
            using (var request = new UnityWebRequest(address, method))
            {
                request.timeout = 25;
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("X-Authorization", account.Context.ClientSessionTicket);
                if (body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(body)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                var done = new TaskCompletionSource<bool>();
                var operation = request.SendWebRequest();
                // Subscribing after SendWebRequest can miss a completion that already happened, so
                // isDone is checked as well; TrySetResult makes the double signal harmless.
                operation.completed += reference => done.TrySetResult(true);
                if (operation.isDone) done.TrySetResult(true);
                await done.Task;
                if (account.Revision != revision) throw new InvalidOperationException("transport.unavailable");
                // A failed request or a reply above one million bytes is rejected before any
                // parsing.
                if (request.result != UnityWebRequest.Result.Success || request.downloadedBytes > 1000000) throw new SparksRequestException(request.responseCode);
                return JsonUtility.FromJson<T>(request.downloadHandler.text);
            }
        }

        public static bool ValidTopUpQuote(SparksQuote quote)
        {
            // Accepts only 1 <= minSparks <= maxSparks <= 100000, and a null quote is invalid.
            return quote != null && quote.minSparks >= 1 && quote.maxSparks >= quote.minSparks && quote.maxSparks <= 100000;
        }

        public static bool TryTopUpAmount(string text, SparksQuote quote, out int amount)
        {
            amount = 0;
            // NumberStyles.None allows digits only, so with a 100 to 5000 quote "250" passes,
            // while " 250", "+250", "1,000" and a value too large for int fail. When only the
            // range check fails, amount still holds the parsed number, so callers must rely on the
            // return value.
            return ValidTopUpQuote(quote) && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount >= quote.minSparks && amount <= quote.maxSparks;
        }

        public static bool TrustedUrl(string value)
        {
            Uri url;
            // Requires an absolute https URL on one fixed host, with no explicit nonstandard port
            // and no embedded user credentials.
            return Uri.TryCreate(value, UriKind.Absolute, out url) && url.Scheme == "https" && url.Host == "store.example" && url.IsDefaultPort && string.IsNullOrEmpty(url.UserInfo);
        }
    }
}
