using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Torrinex
{
    // Publishing a configuration draft from the menu, and the parts the draft and trial history use.
    public static partial class GameConfiguration
    {
        // Why a publication stopped: published when the server took the release and only this device's
        // copy failed; retryable when the same request (its request id makes a repeat safe) may be sent again.
        public sealed class ShipException : IOException
        {
            public readonly bool published, retryable;
            public ShipException(string message, bool published, bool retryable, Exception inner) : base(message, inner)
            {
                this.published = published;
                this.retryable = retryable;
            }
        }

        // Publishes (or restores) for the selected scheme, every player on it.
        public static async Task<ConfigurationRelease> Ship(object request)
        {
            var scheme = Ruleset.Selected;
            ConfigurationRelease release;
            try { release = await Request<ConfigurationRelease>(request is ConfigurationRestore ? "/api/configuration/restore" : "/api/configuration/publish", request, scheme); }
            catch (IOException error) { throw new ShipException(error.Message, false, true, error); }
            try { Accept(scheme, release); }
            catch (IOException error) { throw new ShipException("Release " + release.version + " is live, but this device kept its copy: " + error.Message, true, false, error); }
            Status = "Release " + release.version;
            return release;
        }

        // The payload of edited values, checked as a release would be.
        public static string Build(ConfigurationValues values)
        {
            var payload = JsonUtility.ToJson(values);
            Parse(payload);
            return payload;
        }

        // The key prefix a scheme's trial bests were kept under before record sets (TrialChamber.Key);
        // the default scheme's was none.
        public static string LegacyRecordSet(string scheme)
        {
            if (!TryParseScheme(scheme, out var parsed)) return "";
            switch (parsed)
            {
                case ControlScheme.Stakes: return "Practice-Stakes-";
                case ControlScheme.Impulse: return "Impulse-";
                case ControlScheme.Hearth: return "Practice-Classic-";
                case ControlScheme.Intercept: return "Practice-Levitate-";
                case ControlScheme.Freestyle: return "Practice-Freestyle-";
                default: return "";
            }
        }
    }
}
