namespace Torrinex
{
    // The group a sound event is listed under on the sound pages (SoundEvents, GameMenu.BuildSoundMixer).
    public static class SoundSlotGroups
    {
        public const string Spell = "skills", Creature = "rooms", Battle = "combat", Interface = "ui";
    }

    // The mixer bus a sound event plays through; music may run longer than the other sounds.
    public static class SoundBuses
    {
        public const string Music = "music";
    }
}
