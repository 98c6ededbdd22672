// Stand-in for the PostHog analytics SDK (namespaces PostHog, PostHog.Json, PostHogUnity): the event the game
// enriches (PostHogUnity.PostHogEvent with its mutable Properties) and the calls an analytics wrapper makes
// (Setup, Capture, Identify, Alias, Reset, DistinctId). No network: each event is recorded as one JSON line in
//   TORRINEX_POSTHOG_DIR (default <temp>/torrinex-posthog)/events.jsonl
// {"event","distinct_id","properties","timestamp"}; identify, alias and reset are recorded as PostHog's
// $identify, $create_alias and $reset events.
using System;
using System.Collections.Generic;
using System.IO;
using PostHogUnity;

namespace PostHogUnity
{
    public sealed class PostHogEvent
    {
        public string Event;
        public string DistinctId;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public DateTimeOffset Timestamp = DateTimeOffset.UtcNow;
    }
}

namespace PostHog
{
    public sealed class PostHogConfig
    {
        public string ApiKey;
        public string Host;
        // Sees every event before it is recorded; may change it, or drop it by returning null.
        public Func<PostHogEvent, PostHogEvent> BeforeSend;
    }

    public static class PostHogSDK
    {
        static PostHogConfig config;
        static string anonymousId = Guid.NewGuid().ToString();

        public static string DistinctId { get; private set; } = anonymousId;

        public static void Setup(PostHogConfig configuration) => config = configuration ?? new PostHogConfig();

        public static void Capture(string eventName, Dictionary<string, object> properties = null)
        {
            if (config == null || string.IsNullOrEmpty(eventName)) return;
            var e = new PostHogEvent { Event = eventName, DistinctId = DistinctId };
            if (properties != null) foreach (var pair in properties) e.Properties[pair.Key] = pair.Value;
            if (config.BeforeSend != null) e = config.BeforeSend(e);
            if (e != null) Json.PostHogRecorder.Record(e);
        }

        public static void Identify(string distinctId, Dictionary<string, object> personProperties = null)
        {
            if (config == null || string.IsNullOrEmpty(distinctId)) return;
            var previous = DistinctId;
            DistinctId = distinctId;
            Capture("$identify", new Dictionary<string, object>
            {
                ["$anon_distinct_id"] = previous,
                ["$set"] = personProperties ?? new Dictionary<string, object>()
            });
        }

        public static void Alias(string alias)
        {
            if (config == null || string.IsNullOrEmpty(alias)) return;
            Capture("$create_alias", new Dictionary<string, object> { ["alias"] = alias });
        }

        public static void Reset()
        {
            if (config == null) return;
            Capture("$reset");
            anonymousId = Guid.NewGuid().ToString();
            DistinctId = anonymousId;
        }
    }
}

namespace PostHog.Json
{
    // Appends the events to the recording file, one JSON object a line.
    public static class PostHogRecorder
    {
        static readonly object gate = new object();

        public static string Folder
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("TORRINEX_POSTHOG_DIR");
                return string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "torrinex-posthog") : Path.GetFullPath(env);
            }
        }

        public static void Record(PostHogEvent e)
        {
            var line = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["event"] = e.Event,
                ["distinct_id"] = e.DistinctId,
                ["properties"] = e.Properties,
                ["timestamp"] = e.Timestamp.ToString("o"),
            }, new Newtonsoft.Json.JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }) + "\n";
            lock (gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "events.jsonl"), line);
            }
        }
    }
}
