/*
 * Collects error, exception and assert log entries and coalesces them into per-key tallies between
 * drains. Record reduces each entry to a kind, a matched exception-type prefix, a fixed code, a
 * stack state and up to six filtered frames. These parts build the coalescing key and its SHA-256
 * fingerprint. Drain turns every tally, plus one row for anything dropped by the caps, into a
 * dictionary for the caller's send callback. It then resets all state through Clear.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Torrinex
{
    // One entry per unique fault, with a count. Coalescing keeps an exception raised every frame from
    // flooding the reports.
    internal sealed class RuntimeFaults
    {
        internal const string Event = "client_fault";
        /// <summary>
        /// MaxKinds caps distinct keys held at once. MaxExamined caps how many qualifying log calls
        /// are looked at between drains.
        /// </summary>
        internal const int MaxKinds = 16, MaxExamined = 64;
        /// <summary>
        /// Group 1 and group 2 of each match are joined to make one frame entry.
        /// </summary>
        private static readonly Regex Frame = new Regex(caa.eei.bjb(), RegexOptions.Compiled);
        private static readonly string[] Types =
        {
            caa.eei.bjC(), caa.eei.bjc(), caa.eei.bjD(), caa.eei.bjd(), caa.eei.bjE(), caa.eei.bje(),
            caa.eei.bjF(), caa.eei.bjf(), caa.eei.bjG(), caa.eei.bjg(), caa.eei.bjH(), caa.eei.bjh()
        };
        private readonly Dictionary<string, Fault> pending = new Dictionary<string, Fault>();
        private int examined;
        private int omitted;

        /// <summary>
        /// first and last are Unix milliseconds. count is the number of Record calls that produced
        /// this key.
        /// </summary>
        private sealed class Fault { internal string kind, type, frames, code, fingerprint, stackState; internal int count; internal long first, last; }

        // Log text can carry values from other players. Bound both work and memory before parsing or
        // copying strings.
        internal void Record(string message, string stack, LogType level)
        {
            if (level != LogType.Exception && level != LogType.Error && level != LogType.Assert) return;
            // Post-increment: the first 64 qualifying calls are examined and the 65th onward only
            // add to omitted.
            if (examined++ >= MaxExamined) { omitted++; return; }
            string top = caa.eei.Bhv();
            // A prefix matches with or without a leading marker, and the first match in Types
            // order wins. A null message keeps the default top.
            foreach (string type in Types) if (message != null && (message.StartsWith(type + caa.eei.Hs(), StringComparison.Ordinal) || message.StartsWith(caa.eei.bJI() + type + caa.eei.Hs(), StringComparison.Ordinal))) { top = type; break; }
            string code = Code(message, level, top);
            // Both flags are taken before stack is replaced or cut, so a null or empty stack still
            // reads as empty.
            bool empty = string.IsNullOrEmpty(stack), oversized = stack != null && stack.Length > 8192;
            if (stack == null) stack = caa.eei.E(); if (oversized) stack = stack.Substring(0, 8192);
            var first = new List<string>(6);
            foreach (Match match in Frame.Matches(stack))
            {
                // Filtered-out matches do not count, so up to six kept frames may come from later
                // matches.
                if (first.Count == 6) break;
                string entry = match.Groups[1].Value + caa.eei.Hc() + match.Groups[2].Value;
                // Drop frames under the excluded prefixes and overlong entries.
                if (!entry.StartsWith(caa.eei.bJi(), StringComparison.Ordinal) && !entry.StartsWith(caa.eei.bJJ(), StringComparison.Ordinal) && !entry.StartsWith(caa.eei.bJj(), StringComparison.Ordinal) && entry.Length <= 160) first.Add(entry);
            }
            // kind is the lower-cased LogType name, for example "exception" or "error".
            string frames = string.Join(caa.eei.Ej(), first), kind = level.ToString().ToLowerInvariant();
            // Priority: a truncated stack wins over an empty one, and an empty one over a stack
            // that yielded no kept frames.
            string state = oversized ? caa.eei.bJk() : empty ? caa.eei.ZD() : first.Count == 0 ? caa.eei.bJK() : caa.eei.Zk();
            string key = kind + caa.eei.cZ() + top + caa.eei.cZ() + code + caa.eei.cZ() + state + caa.eei.cZ() + frames;
            Fault fault;
            if (!pending.TryGetValue(key, out fault))
            {
                // A new key past the cap is counted as omitted, but keys already present keep
                // counting.
                if (pending.Count == MaxKinds) { omitted++; return; }
                // Fingerprint is the hex digest from BitConverter, passed through a Replace and
                // lower-cased. The same key always gives the same fingerprint.
                using (SHA256 h = SHA256.Create()) { string f = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace(caa.eei.aGV(), caa.eei.E()).ToLowerInvariant(); pending[key] = fault = new Fault { kind = kind, type = top, frames = frames, code = code, fingerprint = f, stackState = state, first = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }; }
            }
            // Runs for both new and existing entries, so a fresh entry starts at count 1 with
            // first and last close together.
            fault.count++; fault.last = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // Only a finite code is shipped, classified from known message prefixes; unknown text never widens
        // fingerprint cardinality.
        private static string Code(string message, LogType level, string top)
        {
            // Any matched exception type gets one code, whatever its message says.
            if (top != caa.eei.Bhv()) return caa.eei.bJL();
            if (level == LogType.Assert) return caa.eei.bJl();
            if (message == null) return caa.eei.bJM();
            if (message.StartsWith(caa.eei.bJm(), StringComparison.Ordinal)) return caa.eei.bJN();
            if (message.StartsWith(caa.eei.bJn(), StringComparison.Ordinal)) return caa.eei.bJO();
            if (message.StartsWith(caa.eei.bJo(), StringComparison.Ordinal)) return caa.eei.bJP();
            if (message.StartsWith(caa.eei.bJp(), StringComparison.Ordinal)) return caa.eei.bJQ();
            if (message.StartsWith(caa.eei.bJq(), StringComparison.Ordinal)) return caa.eei.bJR();
            if (message.StartsWith(caa.eei.bJr(), StringComparison.Ordinal)) return caa.eei.bJS();
            if (message.StartsWith(caa.eei.bJs(), StringComparison.Ordinal)) return caa.eei.bJT();
            if (message.StartsWith(caa.eei.bJt(), StringComparison.Ordinal)) return caa.eei.bJU();
            // Unknown prefixes share the same code as a null message.
            return caa.eei.bJM();
        }

        internal void Clear() { pending.Clear(); examined = omitted = 0; }
        internal void Drain(Action<Dictionary<string, object>> send)
        {
            // With nothing pending, still reset the examined count so earlier noise does not use up the
            // budget for later faults.
            if (pending.Count == 0 && omitted == 0) { examined = 0; return; }
            // One extra slot for the omitted summary row.
            var rows = new List<Dictionary<string, object>>(pending.Count + 1);
            foreach (Fault fault in pending.Values) rows.Add(new Dictionary<string, object>
            {
                [caa.eei.bJu()] = fault.kind, [caa.eei.bJV()] = fault.type, [caa.eei.bJv()] = fault.frames,
                [caa.eei.bJW()] = fault.code, [caa.eei.bJw()] = fault.fingerprint, [caa.eei.bJX()] = fault.stackState, [caa.eei.bJx()] = 2,
                [caa.eei.bJY()] = fault.count, [caa.eei.bJy()] = fault.first, [caa.eei.bJZ()] = fault.last, [caa.eei.bJz()] = caa.eei.bjA()
            });
            // Summary row that carries only the omitted count.
            if (omitted > 0) rows.Add(new Dictionary<string, object> { [caa.eei.bJu()] = caa.eei.bja(), [caa.eei.bJY()] = omitted, [caa.eei.bJz()] = caa.eei.bjB() });
            // State is cleared before sending, so anything the send callback logs is recorded in
            // the next cycle.
            Clear();
            foreach (Dictionary<string, object> row in rows) send(row);
        }
    }
}
