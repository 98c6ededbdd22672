namespace Torrinex
{
    public static class Messages
    {
        public static string Hanger() => "A hanger needs a pivot and a tip apart.";
        public static string Mesh() => "A hanger mesh must be present and readable: ";
        public static string Setup() => "A hanger's pivot, tip or radius is out of range: ";
        public static string Visual() => "A hanger has no mesh to hang: ";
        public static string Radius() => "A hanger mesh reaches past its radius: ";
        public static string LittleEndian() => "Wearable hashes need a little-endian machine.";
    }
}
