using System.IO;
using UnityEngine;

namespace Torrinex
{
    /// <summary>The one place the developer's shared folder is named. On is true
    /// only on a Windows player outside batch mode, when the mark file exists.</summary>
    public static class DeveloperFiles
    {
        public const string Folder = "C:/Users/Public/Games/EmberCourt";

        public static readonly string Mark = "";

        /// <summary>
        /// Worked out on the first read of On and kept for the rest of the process.
        /// </summary>
        static bool? on;

        public static bool On
        {
            get
            {
                if (!on.HasValue)
                    on = Application.platform == RuntimePlatform.WindowsPlayer
                        && !Application.isBatchMode
                        && File.Exists(Mark);
                return on.Value;
            }
        }
    }
}
