/*
 * Holds up to three short notices, newest first, and turns strike and dash outcomes into their
 * text. Say moves a repeated text to the front with a new deadline, and Visible prunes expired
 * lines before drawing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torrinex
{
    // The HUD's short feedback lines, newest first, each fading out after its life.
    public sealed class HudNotices
    {
        public const int Capacity = 3;
        public const float Life = 0.9f;
        public const float Fade = 0.25f;
        /// <summary>
        /// Seconds after a swing during which a cooldown press shows no notice.
        /// </summary>
        public const float RepressWindow = 0.5f;

        public struct Line
        {
            public string text;
            public Color color;
            public float until;
        }

        /// <summary>
        /// Index 0 is the newest line.
        /// </summary>
        readonly List<Line> lines = new List<Line>();

        public int Count => lines.Count;

        public Line this[int i] => lines[i];

        public void Say(string text, Color color, float now, float life = Life)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Same text replaces the old line instead of stacking a duplicate.
            var existing = lines.FindIndex(l => l.text == text);
            if (existing >= 0) lines.RemoveAt(existing);
            lines.Insert(0, new Line { text = text, color = color, until = now + life });
            while (lines.Count > Capacity) lines.RemoveAt(lines.Count - 1);
        }

        /// <summary>
        /// Returns the internal list, not a copy; later calls to Say change it.
        /// </summary>
        public IReadOnlyList<Line> Visible(float now)
        {
            lines.RemoveAll(l => now >= l.until);
            return lines;
        }

        /// <summary>
        /// Full opacity until the last Fade seconds, then linear: a line said at 10.0 with life 0.9
        /// ends at 10.9, so at 10.8 alpha is 0.1/0.25 = 0.4.
        /// </summary>
        public static float Alpha(Line line, float now) => Mathf.Clamp01((line.until - now) / Fade);

        public static bool Positive(StrikeFeedback cue) => cue == StrikeFeedback.Hit || cue == StrikeFeedback.Knocked;

        /// <summary>
        /// Null means no notice, and Say ignores null.
        /// </summary>
        public static string StrikeLine(StrikeFeedback cue, bool downed, float sinceSwing) => cue switch
        {
            StrikeFeedback.Hit => "Hit!",
            StrikeFeedback.Knocked => "Knocked down!",
            StrikeFeedback.Miss => "Missed",
            StrikeFeedback.Nudge => "Nudged",
            StrikeFeedback.Held => "Held off",
            StrikeFeedback.Cooldown => sinceSwing < RepressWindow ? null : "Swing not ready",
            StrikeFeedback.Recovering => downed ? "Get up first" : "Recovering",
            _ => null,
        };

        public static bool SwingLike(StrikeFeedback cue) =>
            cue == StrikeFeedback.Swing || cue == StrikeFeedback.Hit || cue == StrikeFeedback.Knocked
            || cue == StrikeFeedback.Nudge || cue == StrikeFeedback.Held || cue == StrikeFeedback.Miss;

        public static string DashLine(DashFeedback cue, bool downed) => cue switch
        {
            DashFeedback.Cooldown => "Dash not ready",
            DashFeedback.Recovering => downed ? "Can't dash while down" : "Can't dash yet",
            _ => null,
        };
    }
}
