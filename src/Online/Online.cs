using System;

namespace Torrinex
{
    /// <summary>Process-wide facts about online play.</summary>
    public static class Online
    {
        /// <summary>This process runs a network handoff check (NetworkLaunch's -wiznethandoff): the
        /// check, not the room, owns the ranked team between matches.</summary>
        public static bool HandoffActive => Array.IndexOf(Environment.GetCommandLineArgs(), "-wiznethandoff") >= 0;
    }
}
