/*
 * Defines a permission record for playing a celebration clip in a match, plus a client that asks a
 * server to issue and resolve such permissions through RankedMatch.RequestJson. Valid checks the
 * exact formats of every field, and Same compares every field except proof. Issue accepts a reply
 * only if it passes Valid with a 64-hex proof and echoes the owner, match, epoch, clip, revision
 * and request id it sent. Resolve requires the outgoing request to carry a proof, and accepts a
 * reply that matches it on every field Same compares, with no proof needed in the reply. Any
 * malformed or mismatched reply becomes an IOException carrying the Unavailable message.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex {
    [Serializable] internal sealed class CelebrationPermission {
        public string owner, matchId, clipId, revision, requestId, proof;
        public uint epoch;
        public long issuedAt, expiresAt;

        public CelebrationPermission Copy() {
            return (CelebrationPermission)MemberwiseClone();
        }

        /// <summary>
        /// Only lowercase hex is accepted, so "A1" fails where "a1" passes.
        /// </summary>
        internal static bool Hex(string value, int length) {
            if (value == null || value.Length != length) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        /// <summary>
        /// An owner is 8 to 20 uppercase hex digits, the opposite case from Hex.
        /// </summary>
        internal static bool Owner(string value) {
            if (value == null || value.Length < 8 || value.Length > 20) return false;
            foreach (char c in value)
                if ((c < '0' || c > '9') && (c < 'A' || c > 'F')) return false;
            return true;
        }

        /// <summary>
        /// The request id must round-trip as a lowercase "D"-format GUID, which rejects uppercase
        /// and braces. The version nibble at index 14 must be 1 to 5, and the variant character at
        /// index 19 must be 8, 9, a or b.
        /// </summary>
        internal bool Valid(bool secret) {
            if (!Owner(owner) || !Hex(matchId, 32) || epoch == 0 ||
                string.IsNullOrEmpty(clipId) || clipId.Length > 64 ||
                !Hex(revision, 64) || !Guid.TryParseExact(
                    requestId, "D", out Guid request) ||
                request.ToString("D") != requestId ||
                requestId[14] < '1' || requestId[14] > '5' ||
                "89ab".IndexOf(requestId[19]) < 0) return false;
            // Clip ids allow lowercase letters and digits anywhere, and '.', '_' or '-' anywhere
            // except the first position. For example, "wave_2" passes and "_wave" fails.
            for (var i = 0; i < clipId.Length; i++) {
                var c = clipId[i];
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9')
                    && (i == 0 || (c != '.' && c != '_' && c != '-'))) return false;
            }
            // The expiry must be exactly 30000 after issuedAt. The upper bound on issuedAt keeps
            // that addition from overflowing. Proof is required only when secret is true.
            return issuedAt > 0 && issuedAt <= long.MaxValue - 30000
                && expiresAt == issuedAt + 30000
                && (!secret || Hex(proof, 64));
        }

        internal bool Same(CelebrationPermission other) {
            return other != null && owner == other.owner && matchId == other.matchId &&
                epoch == other.epoch && clipId == other.clipId &&
                revision == other.revision && requestId == other.requestId &&
                issuedAt == other.issuedAt && expiresAt == other.expiresAt;
        }
    }

    internal sealed class CelebrationAdmission : ICelebrationAdmission {
        public async Task<CelebrationPermission> Issue(
            CelebrationPermission request, CancellationToken cancel) {
            // The caller's object is copied, so the serialized and compared request is a snapshot
            // the caller cannot change mid-call.
            var body = request.Copy();
            var envelope = JsonUtility.FromJson<CelebrationPermission>(
                await RankedMatch.RequestJson("celebration-issue",
                    JsonUtility.ToJson(body), cancel));
            // issuedAt and expiresAt are chosen by the server, so they are format-checked by Valid
            // but not compared with the request.
            if (envelope == null || !envelope.Valid(true) ||
                envelope.owner != body.owner || envelope.matchId != body.matchId ||
                envelope.epoch != body.epoch || envelope.clipId != body.clipId ||
                envelope.revision != body.revision || envelope.requestId != body.requestId) {
                throw new IOException(CelebrationMission.Unavailable);
            }
            return envelope;
        }

        public async Task<CelebrationPermission> Resolve(
            CelebrationPermission request, CancellationToken cancel) {
            var body = request.Copy();
            // A request without a valid proof is rejected before any network call.
            if (!body.Valid(true)) throw new IOException(CelebrationMission.Unavailable);
            var envelope = JsonUtility.FromJson<CelebrationPermission>(
                await RankedMatch.RequestJson("celebration-resolve",
                    JsonUtility.ToJson(body), cancel));
            if (envelope == null || !envelope.Valid(false) || !envelope.Same(body)) {
                throw new IOException(CelebrationMission.Unavailable);
            }
            return envelope;
        }
    }
}
