namespace Torrinex
{
    // The saved prompt override and the control names the prompts and glyphs share.
    public static partial class InputPresentation
    {
        const string OverrideKey = "Torrinex.Prompts.Override.v1";

        // Pad controls by their layout names, as InputGlyph draws them.
        static class Buttons
        {
            public const string South = "buttonSouth", East = "buttonEast", North = "buttonNorth", West = "buttonWest";
            public const string LeftStick = "leftStickPress", RightStick = "rightStickPress";
            public const string DPad = "dpad/down", UpArrow = "dpad/up", Start = "start", Select = "select";
            public const string LeftShoulder = "leftShoulder", RightShoulder = "rightShoulder";
            public const string LeftTrigger = "leftTrigger", RightTrigger = "rightTrigger";
            // Between the keys of a combined prompt token ("Shift+W").
            public const string Separator = "+";
        }

        // The binding paths PadControl maps back to a control: the layout name and its alias.
        static class DpathRo { public const string NorthPath = "<Gamepad>/buttonSouth"; }
        static class Menu { public const string WestPath = "<Gamepad>/a"; }
        static class ScriptedPath { public const string EastPath = "<Gamepad>/buttonEast"; }
        static class Options { public const string WestPath = "<Gamepad>/b"; }
        static class DashPath { public const string NorthPath = "<Gamepad>/buttonNorth"; }
        static class DivergeTogetherPath { public const string WestPath = "<Gamepad>/y"; }
        static class LateAttackPath { public const string EastPath = "<Gamepad>/buttonWest"; }
        static class FamiliarCentipedePath { public const string WestPath = "<Gamepad>/x"; }
        static class FamiliarSelfRegenerationPath { public const string EastPath = "<Gamepad>/leftStickPress"; }
        static class GearShiftPath { public const string North = "<Gamepad>/rightStickPress"; }
        static class SelfRegenerationPath { public const string North = "<Gamepad>/dpad"; }
        static class VampiricTouchPath { public const string North = "<Gamepad>/dpad/up"; }
        static class InternalPath { public const string NorthPath = "<Gamepad>/select"; }
        static class RayWallPath { public const string NorthPath = "<Gamepad>/leftShoulder"; }
        static class ChainReactionPath { public const string North = "<Gamepad>/rightShoulder"; }
        static class ProximitySensitivePath { public const string North = "<Gamepad>/leftTrigger"; }
        static class ExtendedReachPath { public const string North = "<Gamepad>/rightTrigger"; }
    }
}
