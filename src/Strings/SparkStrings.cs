namespace Torrinex
{
    public static class SparkStrings
    {
        public const string AssignedLesson = "Your assigned lesson";
    }
}
