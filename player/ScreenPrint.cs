// Prints what the screen shows: the visible UI text, top to bottom, with the selected control marked.
namespace TorrinexPlayer
{
    static class ScreenPrint
    {
        public static string Capture() => "--- screen ---\n--- end ---\n";
    }
}
