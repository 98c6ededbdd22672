using System;

namespace Torrinex
{
    // The player's actions. The order is the order of ControlBindings' Labels and default-binding
    // arrays, which are indexed by (int)action; the bindings are saved by name.
    public enum GameAction
    {
        Forward, Backward, Left, Right, Jump, Stop, Surge, Dash,
        Glide, Shove, Checkpoint, AirRollOnly, Strike, Reset, Recall,
        Pull, Focus, Pause, LookUp, LookDown, LookLeft, LookRight,
        RollLeft, RollRight, OrbitLeft, OrbitRight, MatchStats,
        AimLock, GlideOnly, FreeAirRoll
    }

    // Saved and compared by number (SparringOpponents clamps to 0..3).
    public enum SparringDifficulty { Apprentice, Adept, Expert, Master }

    // Saved as a number; the local choices cycle over the first three.
    public enum SecondPlayerMode { Off, Bot, Gamepad, Remote }

    // Sent over the network by number (0..2).
    public enum HoopMode { Standard, Fixed = Standard, Pendulum, Trio }

    // Saved by number in reports and settings.
    public enum ArenaField { Court, Classic = Court, Forest, Kingdom }

    // Parsed by name from configurations. Cycle is a room rule (the court rotates the scheme each
    // game) and Auto the configured default; neither is a scheme of its own.
    public enum ControlScheme { Stakes, Freestyle, Impulse, Hearth, Intercept, Classic, Cycle, Auto }

    // Tiers go by index: 0-11 Easy, 12-18 Regular, 19-22 Hard, 23 Summit.
    public enum CourtGoal
    {
        FirstGoal, FirstSave, GlideLanding, BeatApprentice, FiveMatches, StrikeConnects,
        AirCatch, AirGoal, DashCatch, CarryGoal, WinWithoutStrike, TenMatches,
        BeatAdept, CleanSheet, AdeptCleanSheet, Comeback, CarryAndThrow, HumanMatch, FiveAdeptWins,
        BeatExpert, HeldCounterGoal, FiveHumanWins, ThreeExpertStreak,
        Golden
    }

    public enum GoalTier { Easy, Regular, Hard, Summit }

    public enum CourtSecret { BirdOnHat, BirdStruck, LanternRung, PennantCape, BirdsVisited, VineSwing }

    public enum CourtMoment { StrikeSwing, StrikeHit, StrikeHeld, StrikeNudge, Knocked, Dash, DashHit, Bump, Catch, Release, Land, Goal }

    // A trial id is kind * 3 + tier. Ward is the older name of the Impact trial.
    public enum TrialKind { Distance, Ring, Hoop, Impact, Ward = Impact, Ascent, WizardHeight, ClimbRace, PlankJump }

    // 0 is the "no override" value of the prompt settings ("an override of 0 means Auto").
    public enum PromptDevice { Generic, Auto = Generic, Keyboard, KeyboardMouse = Keyboard, Xbox, PlayStation3, PlayStation4, PlayStation5 }

    public enum TrainingCourse { Basics, Advanced }

    public enum StrikeFeedback { None, Swing, Hit, Knocked, Nudge, Held, Miss, Cooldown, Recovering }

    public enum DashFeedback { None, Dash, Hit, Cooldown, Recovering }

    public enum PushFeedbackKind
    {
        None, Ready, Rearm, Cooldown, Charging, Armed, Feint, Lunge, Hit, Miss, Expired,
        Energy, Airborne, Disabled, Recovering, Obstructed, OutOfRange, OpponentDown
    }

    public enum SurfaceState { Air, Footing, Riding, Landed }

    // Who drives a WizardInput: a local device, a bot or probe, or the network.
    public enum InputBinding { PlayerOne, PlayerTwo, Controller, Synthetic, Network }

    public enum WizardCameraProfile { Builtin, Prefab }

    public enum ImpulseAction { Pull, Push, Brake }
}
