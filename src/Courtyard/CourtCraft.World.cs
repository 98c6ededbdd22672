namespace Torrinex
{
    public partial class CourtCraft
    {
        public Courtyard world;
    }
}
