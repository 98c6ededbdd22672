namespace torrinex
{
    // PersonalControls' own table: the labels and hints of its seven rows.
    static class loc
    {
        public static string aGE() => "Aerial sensitivity";
        public static string aHg() => "Roll sensitivity";
        public static string aHH() => "Connection tension";
        public static string aHh() => "Connection slack";
        public static string aHI() => "Connection width";
        public static string aHi() => "Connection brightness";
        public static string aHj() => "Connection response";
        public static string aHJ() => "How quickly your wizard turns while in the air.";
        public static string aIK() => "How quickly your wizard rolls while in the air.";
        public static string aIk() => "How hard the connection line pulls as it stretches.";
        public static string aIL() => "How much the connection line sags when it is loose.";
        public static string aIl() => "How thick the connection line is drawn.";
        public static string aIM() => "How brightly the connection line glows.";
        public static string aIm() => "How quickly the connection line follows the ember.";
    }
}
