namespace Torrinex
{
    public static class SparkStrings
    {
        public const string AssignedLesson = "The Assigned Lesson";
    }
}
