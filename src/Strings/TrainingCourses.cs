namespace Torrinex
{
    // Text of the training, practice-yard and trials pages (GameMenu.2).
    public static class TrainingCourses
    {
        public static class Support
        {
            public const string Dash = " — ";
            public const string Newline = "\n";
            public const string Reach = "Version ";
            public const string Best = " · best ";
            public const string Goal = " · goal ";
            public const string Clear = "Clear ";
            public const string Record = "Records";
            public const string Running = "Best runs on ";
            public const string RecordBreak = ", and who holds them";
            public const string Best721 = "Personal Bests";
            public const string BotDefinition = "Ruleset";
            public const string Locked = "Scholar Yard (locked)";
            public const string ScholarYard = "Scholar Yard";
            public const string ScholarYardComplete = "Scholar Yard";
            public const string ScholarYardDone = "You finished the Scholar Yard.";
            public const string PauseStand = "Stand Down";
            public const string ReturnToTrials = "Return to Trials";
        }

        public static class TrainingSupport
        {
            public const string YardComplete = "Yard Complete";
            public const string YardDone = "You finished the Yard.";
            public const string RestartYard = "Play the Yard Again";
            public const string RestartYardDetail = "run the Yard from the start";
            public const string Training = "Training";
            public const string TrainingCompletionDetail = "lessons, practice situations and trials";
            public const string EnterScholarYard = "Enter the Scholar Yard";
            public const string EnterScholarYardDetail = "the advanced course: harder routes and finer control";
            public const string Wizards = "Wizards";
            public const string WizardsDetail = "choose and dress your wizard";
            public const string Duel = "Duel";
            public const string DuelDetail = "play a match against another wizard";
            public const string PracticeProgress = "Replay any situation from the Yard.";
            public const string Situations = "Act ";
            public const string AllCompleteTitle = "Every Act Complete";
            public const string Continue = "Continue Act ";
            public const string FocusedPracticeDetail = "play the Yard's situations in order";
            public const string CoreCompletionDetail = "finish the last act of the Yard";
            public const string ResumeFocusedDetail = "pick up where you left off";
            public const string Complete = "Complete";
            public const string ChoosePath = "practise this situation";
            public const string Duels = "Duels";
            public const string RedFiresDetail = "a full match against the red team";
            public const string CoreAcrossWorlds = "the core skills, tested across every court";
            public const string NextCourse = "Next";
            public const string LessonBody = "continue the lesson from here";
            public const string AdoptedPrefix = "The server uses ";
            public const string AdoptedSuffix = " for this match.";
            public const string SelectingPrefix = "Choose the rules for ";
            public const string ConvocationPrefix = "Configuration ";
            public const string ControllerLayoutTitle = "Controller Layout";
            public const string BindingsRedirect = "change which button does what";
            public const string SmallAdjustments = "Small Adjustments";
            public const string SmallAdjustmentsDetail = "tap a direction to nudge your flight";
            public const string FreeAirRoll = "Air Roll";
            public const string FreeAirRollPrefix = "Hold ";
            public const string RollLeft = " to roll freely, ";
            public const string RollRight = " to roll left, ";
            public const string Surge = " to roll right, and ";
            public const string UsingControls = " to surge.";
            public const string RollCannonTitle = "Roll Cannon";
            public const string RollCannonImpulse = "pull back, then release to fire yourself forward";
            public const string RollCannonDefault = "roll while boosting to fire yourself forward";
            public const string Home = "Home";
            public const string ChooseAnotherTraining = "choose another lesson";
        }
    }
}
