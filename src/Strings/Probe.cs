namespace Torrinex
{
    /// <summary>
    /// Pieces of the collection gameplay probe's flag, version marker, environment variables, file names and
    /// messages. The members named by codes (Scope.*, PlayFab.* but Log, File.Image/O/Depth/I, Catalog, Download,
    /// Range, Account, Authenticate, Rank, Sleep, Screen, Validate, Mood, Platform, D, and Collection.Update/Deletes/
    /// Published) are a plain stand-in for a hidden-string table: their text is not in the project, so each reads the
    /// one fixed placeholder of caa.eei (eei.standin.cs). The members named for what they hold are filled from their
    /// names.
    /// </summary>
    public static class Probe
    {
        public static class Scope
        {
            public const string Gesture = global::caa.eei.Placeholder;
            public const string I = global::caa.eei.Placeholder;
            public const string Desktop = global::caa.eei.Placeholder;
            public const string Win = global::caa.eei.Placeholder;
        }
        /// <summary>An instance, not a nested class: one of its members is itself named PlayFab.</summary>
        public static readonly PlayFabWords PlayFab = new PlayFabWords();
        public sealed class PlayFabWords
        {
            public readonly string Gesture = global::caa.eei.Placeholder;
            public readonly string I = global::caa.eei.Placeholder;
            public readonly string Player = global::caa.eei.Placeholder;
            public readonly string Blurred = global::caa.eei.Placeholder;
            public readonly string PlayFab = global::caa.eei.Placeholder;
            public readonly string Pop = global::caa.eei.Placeholder;
            public readonly string Log = "launcher.log";
            public readonly string Prospective = global::caa.eei.Placeholder;
        }
        public static class File
        {
            /// <summary>Environment variable naming the collection folder; also the output files' stem.</summary>
            public const string Image = global::caa.eei.Placeholder;
            /// <summary>Environment variable naming the output folder.</summary>
            public const string O = global::caa.eei.Placeholder;
            public const string Depth = global::caa.eei.Placeholder;
            public const string I = global::caa.eei.Placeholder;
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
        public static class Catalog { public const string S = global::caa.eei.Placeholder; }
        public static class Download { public const string Forward = global::caa.eei.Placeholder; }
        public static class Encoder { public const string Format = ".mp4"; }
        public static class Range
        {
            public const string Slice = global::caa.eei.Placeholder;
            public const string GB = global::caa.eei.Placeholder;
        }
        public static class Account { public const string 为 = global::caa.eei.Placeholder; }
        public static class Authenticate { public const string Realistic = global::caa.eei.Placeholder; }
        public static class Rank { public const string Donovan = global::caa.eei.Placeholder; }
        public static class Sleep { public const string Condition = global::caa.eei.Placeholder; }
        public static class Screen { public const string Dictionary = global::caa.eei.Placeholder; }
        public static class Validate { public const string Smoke = global::caa.eei.Placeholder; }
        public static class Mood { public const string Language = global::caa.eei.Placeholder; }
        public static class Platform { public const string Entitlement = global::caa.eei.Placeholder; }
        public static class D { public const string Sprite = global::caa.eei.Placeholder; }
        public static class Collection
        {
            public const string Update = global::caa.eei.Placeholder;
            public const string OutfitMode = "costume-stack";
            public const string SingleMode = "charm";
            public const string SingleSlot = "charm";
            public const string TrailSlot = "trail";
            public const string Deletes = global::caa.eei.Placeholder;
            public const string Published = global::caa.eei.Placeholder;
            public const string RigWarmup = "Cloth rigs took too long to become visible.";
            public const string TrailEmitters = "The trail's particle systems do not match its emitters.";
            public const string GameplayRejected = "Gameplay check failed: ";
            public const string ClothingRejected = "Clothing check failed.";
        }
    }
}
