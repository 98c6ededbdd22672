namespace Torrinex
{
    // Text of the career page (Assets/Scripts/Main/GameMenu), grouped as the page reads it.
    public static class P
    {
        public static class format
        {
            public static string n0() => "N0";
            public static string n1() => "N1";
        }

        public static class symbol
        {
            public static string sep() => " · ";
            public static string pct() => "%";
        }

        public static class common
        {
            public static string r0() => "—";
            public static string s() => "s";
            public static string streaks() => "Streaks";
            public static string career_error() => "Career not saved";
        }

        public static class copy
        {
            public static string empty() => "";
            public static string defense() => "Defense";
            public static string stops() => "stop";
            public static string timing() => " timing";
            public static string catch_word() => "catch";
            public static string catches() => "catches";
        }

        public static class account
        {
            // PlayFabCareer.Notice while signed out begins with this.
            public static string session_expired() => "Sign in";
        }

        public static class name
        {
            public static string previous_year() => MatchModes.Bots;
        }

        public static class player
        {
            public static string dash() => "–";
            public static string w() => "W";
            public static string l() => "L";
            public static string win() => "Win ";
            public static string loss() => "Loss ";
            public static string ranked() => "ranked";
        }

        public static class rank
        {
            public static string division_steps() => " in a row";
        }

        public static class weapon
        {
            public static string scoring() => "Scoring";
            public static string goal() => "goal";
            public static string finishing() => " finishing · ";
            public static string shots() => "shots";
        }

        public static class career
        {
            // Record keys: "mode:<mode>:<size>" and "field:<n>" (CareerProfile).
            public static string mode_prefix() => "mode:";
            public static string arena_prefix() => "field:";
            // Modes whose id does not carry the team size.
            public static string team() => MatchModes.Party;
            public static string casual() => MatchModes.Private;
            public static string custom() => MatchModes.Local;
            public static string three() => "3";
            public static string versus_suffix() => "v";
            public static string solo_plural() => "All matches";

            // Object names.
            public static string id() => "CareerDetail";
            public static string viewport_id() => "CareerViewport";
            public static string content_id() => "CareerContent";
            public static string track_id() => "CareerScrollTrack";
            public static string handle_id() => "CareerScrollHandle";
            public static string rule_id() => "CareerRule";

            public static string my() => "My Career";
            public static string tab() => "Career";
            public static string level() => "Level ";
            public static string xp() => " / ";
            public static string toLevel() => " XP to level ";
            public static string sign() => " · this device only";
            public static string time() => "Time Played";
            public static string sign_in() => "Sign In";
            public static string sign_in_hint() => "sign in to see your career on every device";
            public static string session_expired() => "Sign In Again";
            public static string loading() => "Loading Career";
            public static string record() => "Record";
            public static string recent() => "Recent";
            public static string sep() => " ";
            public static string tied() => "D";
            public static string best() => "Best Match";
            public static string one_match() => " in one match";
            public static string offline() => "Offline";
            public static string match() => "match";
            public static string matches() => "matches";
            public static string levels() => "Level";
            public static string scroll() => "Scroll for more";
            public static string shared_sync() => "Shared across your devices.";
            public static string time_hint() => "Time spent in each part of the game";
            public static string this_device() => " on this device.";
            public static string time_empty() => "Play for a while and your time shows here.";
            public static string time_used() => "Where the time went";
            public static string no_results() => "No results yet";
            public static string complete_first() => "Finish your first match to start your record.";
            public static string won() => " won · ";
            public static string tracked() => " tracked";
            public static string including() => ", including ";
            public static string older_ones() => " older ones";
            public static string mvps() => "MVP awards";
            public static string forfeit_wins() => "won by forfeit";
            public static string forfeit_losses() => "lost by forfeit";
            public static string overtime_sets() => "overtime record";
            public static string by_mode() => "By mode";
            public static string bestof() => "best ";
            public static string arenas() => "Courts";
            public static string named_in_career() => "No shots yet";
            public static string on_target() => "on target";
            public static string accurate() => " accurate";
            public static string finishing() => "finishing";
            public static string assists() => "assists";
            public static string aerial() => "aerial goals";
            public static string by_air() => "scored in flight";
            public static string long_range() => "long-range goals";
            public static string from_a_strike() => "from a strike";
            public static string carried() => "carried goals";
            public static string hat_tricks() => "hat tricks";
            public static string three_in_a_game() => "three in a game";
            public static string points() => "points";
            public static string per() => " per game";
            public static string game() => "0";
            public static string average() => " s per game";
            public static string each() => " m per game";
            public static string epic() => "epic";
            public static string epic_stops() => "epic stops";
            public static string dived() => "under half a second";
            public static string taken_off() => "steals";
            public static string cleared() => "clears";
            public static string deflected() => "deflections";
            public static string knocked_down() => "knockdowns";
            public static string strike_broken() => "strikes broken";
            public static string recovered() => "recovered from";
            public static string mechanics() => "Mechanics";
            public static string strike_accuracy() => " strike accuracy";
            public static string timing_sep() => " of ";
            public static string direct_strikes() => "direct strike";
            public static string dash() => "dash";
            public static string dashes() => "dashes";
            public static string kicks_landed() => " landed";
            public static string catches2() => "catches";
            public static string jumps() => "Ember jumps";
            public static string touches() => "touches";
            public static string in_the_air() => "in the air";
            public static string km() => " km";
            public static string ground_covered() => "ground covered";
            public static string m_s() => " m/s";
            public static string top_speed() => "top speed";
            public static string one_match_here() => "Your last matches show here.";
            public static string progress_of() => "";
            public static string here_most_recent() => ", most recent first";
            public static string opponent_forfeited() => " · opponent forfeited";
            public static string forfeited_the_match() => " · you forfeited";
            public static string after_overtime() => " · after overtime";
            public static string mvp_suffix() => " · MVP";
            public static string plus() => "+";
            public static string xp_suffix() => " XP";
        }
    }
}
