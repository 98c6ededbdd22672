using UnityEngine;

namespace Torrinex
{
    /// <summary>Decides whether a touch on a throw that was heading for the goal counts as a
    /// save: the throw must have been fast enough and on course, and after the touch the ball is
    /// either held by the blocker's side or no longer on course.</summary>
    public static class SaveRule
    {
        public const float MinimumSpeed = 3f;
        public const float Margin = .25f;
        public const int Samples = 61;

        /// <summary>Forecasts the flight and reports whether it threatens the goal mouth.</summary>
        public static bool OnCourse(Vector3 position, Vector3 velocity, in Goal goal, MagicTuning tuning, Vector3[] scratch)
        {
            // The forecast overwrites scratch, and IsSave reuses that same buffer for its before
            // and after checks.
            StakesDefense.Forecast(position, velocity, tuning, goal.floor, scratch);
            // With Margin .25 the threat radius is the mouth radius minus .25, so radius 2 gives
            // 1.75. Any non-negative result counts as on course.
            return StakesDefense.Threat(scratch, goal.centre, goal.outwards, goal.radius + Margin - .5f) >= 0;
        }

        /// <summary>The touch must be by someone other than the thrower while the ball is not
        /// owned; the throw must be fast enough and on course before the touch.</summary>
        public static bool IsSave(in EmberTouch touch, bool afterHeldByOwnSide, bool afterHeldByOther,
            Vector3 afterPosition, Vector3 afterVelocity, in Goal goal, MagicTuning tuning, Vector3[] scratch)
        {
            // A touch with no toucher, one made while the ball is owned, or one by the thrower
            // never counts.
            if (touch.who == null || touch.owner != null || touch.thrower == touch.who) return false;
            if (touch.velocity.magnitude < MinimumSpeed) return false;
            if (!OnCourse(touch.position, touch.velocity, in goal, tuning, scratch)) return false;
            // The order matters: an own-side hold counts even if the ball is still on course, and
            // a hold by the other side never does.
            if (afterHeldByOwnSide) return true;
            if (afterHeldByOther) return false;
            return !OnCourse(afterPosition, afterVelocity, in goal, tuning, scratch);
        }

        /// <summary>Goal centre, its outward direction, the mouth radius and the floor height.</summary>
        public struct Goal
        {
            public Vector3 centre, outwards;
            public float radius, floor;
        }
    }
}
