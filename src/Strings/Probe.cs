namespace Torrinex
{
    /// <summary>
    /// Pieces of the collection gameplay probe's flag, version marker, environment variables, file names and
    /// messages. The probe joins them: "--collection-gameplay" + "-probe" (flag), "-gameplay-" + "probe"
    /// (version marker), "collection" + "." + "json" (manifest), "Player" + ".log" (a launcher log it tolerates).
    /// </summary>
    public static class Probe
    {
        public static class Scope
        {
            public const string Gesture = "-gameplay-";
            public const string I = "probe";
            public const string Desktop = "--collection-gameplay";
            public const string Win = "-probe";
        }
        /// <summary>An instance, not a nested class: one of its members is itself named PlayFab.</summary>
        public static readonly PlayFabWords PlayFab = new PlayFabWords();
        public sealed class PlayFabWords
        {
            public readonly string Gesture = "Collection";
            public readonly string I = "Gameplay";
            public readonly string Player = "Probe";
            public readonly string Blurred = "CollectionGameplayProbe:PASS";
            public readonly string PlayFab = "CollectionGameplayProbe";
            public readonly string Pop = ":FAIL ";
            public readonly string Log = "launcher.log";
            public readonly string Prospective = "The probe output folder holds files from another run.";
        }
        public static class File
        {
            /// <summary>Environment variable naming the collection folder; also the output files' stem.</summary>
            public const string Image = "torrinexSource";
            /// <summary>Environment variable naming the output folder.</summary>
            public const string O = "torrinexOutput";
            public const string Depth = "collection";
            public const string I = ".";
            public const string Json = "json";
            public const string Receipt = "receipt.json";
            public const string RootCsv = "root.csv";
            public const string RootHeader = "kind,frame,seconds,x,y,z,vx,vy,vz,grounded,jumps,floating,trail";
            public const string RigCsv = "rigs.csv";
            public const string RigHeader = "kind,frame,part,bone,x,y,z,culled";
            public const string FirstFrame = "first-frame.png";
            public const string FramePrefix = "frame-";
            public const string FrameDigits = "D4";
            public const string Png = ".png";
        }
        public static class Open { public const string Dot = "."; }
        public static class Catalog { public const string S = "store.json"; }
        public static class Download { public const string Forward = "-gameplay"; }
        public static class Encoder { public const string Format = ".mp4"; }
        public static class Range
        {
            public const string Slice = "Player";
            public const string GB = "Not every collection piece was equipped.";
        }
        public static class Account { public const string 为 = ".log"; }
        public static class Authenticate { public const string Realistic = "torrinexAccountTicket"; }
        public static class Rank { public const string Donovan = "torrinexAccountTicket missing"; }
        public static class Sleep { public const string Condition = "The probe must run signed in."; }
        public static class Screen { public const string Dictionary = "The wizard is not on solid ground."; }
        public static class Validate { public const string Smoke = "Collection pieces changed the wizard's colliders."; }
        public static class Mood { public const string Language = "No cloth rigs were built."; }
        public static class Platform { public const string Entitlement = "A cloth rig failed, paused or was overridden."; }
        public static class D { public const string Sprite = "A cloth rig travelled to a non-finite position."; }
        public static class Collection
        {
            public const string Update = "torrinexSource missing";
            public const string OutfitMode = "costume-stack";
            public const string SingleMode = "charm";
            public const string SingleSlot = "charm";
            public const string TrailSlot = "trail";
            public const string Deletes = "The collection must be one 8-piece outfit or a single charm.";
            public const string Published = "The collection is already installed.";
            public const string RigWarmup = "Cloth rigs took too long to become visible.";
            public const string TrailEmitters = "The trail's particle systems do not match its emitters.";
            public const string GameplayRejected = "Gameplay check failed: ";
            public const string ClothingRejected = "Clothing check failed.";
        }
    }
}
