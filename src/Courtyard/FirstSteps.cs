using System;
using UnityEngine;

namespace Torrinex
{
    /// The "First Steps" lessons for the schemes the practice yard does not teach, and the
    /// advanced course. A lesson is a short list of steps, each done when the wizard has done
    /// the thing once (run, jump, catch, throw, dash...); finishing the last step completes it.
    public class FirstSteps : MonoBehaviour
    {
        public const string LessonHeading = "First Steps";
        public const string LessonLocked = "finish the basics first";
        public const string ContinueLessons = "Continue";
        public const string CompleteHeadingSuffix = " complete";
        public const string ReplayLesson = "Replay lesson";
        public const string ReplayLessonDetail = "run through this lesson again";
        public const string NextImpulseTip = "next: pushes and surges";
        public const string NextFreestyleTip = "next: flight and landings";
        const string CompletedKey = "Torrinex.FirstSteps.Completed.";

        public Courtyard world;
        public bool Active { get; private set; }
        public TrainingCourse Course { get; private set; }
        public int Lesson { get; private set; }
        public int Step { get; private set; }
        public string CourseTitle => Course == TrainingCourse.Basics ? "The basics" : "Advanced";
        static int requested;

        enum Goal { Run, Jump, AirJump, Catch, Throw, Brake, Dash, Strike, Fly, Land }
        static readonly Goal[][] BasicLessons =
        {
            new[] { Goal.Run, Goal.Jump, Goal.AirJump },
            new[] { Goal.Catch, Goal.Throw },
            new[] { Goal.Brake, Goal.Dash },
        };
        static readonly Goal[][] AdvancedLessons =
        {
            new[] { Goal.Strike, Goal.Catch, Goal.Throw },
            new[] { Goal.Fly, Goal.Land },
        };
        static readonly string[] BasicTitles = { "Moving", "The ember", "Braking and dashing" };
        static readonly string[] AdvancedTitles = { "Strikes", "Flight" };

        public static void RequestLesson(int lesson = 0) { requested = Mathf.Max(0, lesson); }
        public static bool Supports(ControlScheme scheme) => scheme != ControlScheme.Stakes;
        public static string[] Titles(ControlScheme scheme, TrainingCourse course) => course == TrainingCourse.Basics ? BasicTitles : AdvancedTitles;
        public static bool IsCompleted(ControlScheme scheme, TrainingCourse course) => PlayerPrefs.GetInt(CompletedKey + scheme + "." + course, 0) == 1;

        // Opens the first lesson of the basics.
        public static void Open()
        {
            var world = FindFirstObjectByType<Courtyard>();
            RequestLesson(0);
            GameSession.Launch(world, TrialChamber.TutorialIndex, world != null ? Ruleset.SchemeOf(world.tuning) : Ruleset.Selected, SecondPlayerMode.Off);
        }

        // Goes on to the lesson after the one just finished.
        public static void NextLesson()
        {
            var world = FindFirstObjectByType<Courtyard>();
            var steps = world != null ? world.GetComponent<FirstSteps>() : null;
            RequestLesson(steps != null ? steps.Lesson + 1 : 0);
            GameSession.Launch(world, TrialChamber.TutorialIndex, world != null ? Ruleset.SchemeOf(world.tuning) : Ruleset.Selected, SecondPlayerMode.Off);
        }

        Goal[][] Lessons => Course == TrainingCourse.Basics ? BasicLessons : AdvancedLessons;
        int jumps, airJumps, dashes, landings, strikes;
        bool held;

        public void Begin(TrainingCourse course = TrainingCourse.Basics)
        {
            Course = course;
            Lesson = Mathf.Clamp(requested, 0, Lessons.Length - 1);
            requested = 0;
            Active = true;
            RetryLesson();
        }

        public void RetryLesson()
        {
            Step = 0;
            WizardMotor wizard = world.Wizard;
            wizard.ResetTo(TrialChamber.Origin + Vector3.up * 0.2f);
            wizard.view.RecenterAfterTeleport();
            world.Ember.Teleport(TrialChamber.Origin + new Vector3(0f, 1.5f, 6f), Vector3.zero);
            world.Ember.RestoreConcentration();
            Remember();
            Announce();
        }

        public void Exit() { Active = false; }

        public void NoteTutorialCollision(Collision collision)
        {
            if (Active && collision.collider.GetComponent<Ember>() != null) world.Ember.Report("Careful");
        }

        void Remember()
        {
            WizardMotor wizard = world.Wizard;
            jumps = wizard.Jumps; airJumps = wizard.AirJumps; dashes = wizard.Dashes; landings = wizard.FreestyleLandings;
            strikes = world.Ember.StrikeHits; held = world.Ember.Held;
        }

        void Announce() => world.Ember.Report(Titles(Ruleset.SchemeOf(world.tuning), Course)[Lesson] + " · " + Lessons[Lesson][Step]);

        void Update()
        {
            if (!Active || world == null) return;
            WizardMotor wizard = world.Wizard;
            Ember ember = world.Ember;
            bool done = Lessons[Lesson][Step] switch
            {
                Goal.Run => wizard.OnSolidGround && new Vector2(wizard.Velocity.x, wizard.Velocity.z).magnitude > 4f,
                Goal.Jump => wizard.Jumps > jumps,
                Goal.AirJump => wizard.AirJumps > airJumps,
                Goal.Catch => ember.Held,
                Goal.Throw => held && !ember.Held && ember.LastThrower == wizard,
                Goal.Brake => ember.Braking,
                Goal.Dash => wizard.Dashes > dashes,
                Goal.Strike => ember.StrikeHits > strikes,
                Goal.Fly => wizard.FreestyleFlight,
                Goal.Land => wizard.FreestyleLandings > landings,
                _ => false,
            };
            held = ember.Held;
            if (!done) return;
            Remember();
            world.GetComponent<CourtAudio>()?.Lesson();
            if (++Step < Lessons[Lesson].Length) { Announce(); return; }
            if (Lesson == Lessons.Length - 1)
            {
                PlayerPrefs.SetInt(CompletedKey + Ruleset.SchemeOf(world.tuning) + "." + Course, 1);
                PlayerPrefs.Save();
            }
            ember.Report(CourseTitle + CompleteHeadingSuffix);
            Active = false;
        }
    }
}
