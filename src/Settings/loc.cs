namespace torrinex
{
    // A plain stand-in for PersonalControls' hidden-string table: the members' names are codes and their text is not in
    // the project, so every member returns the one fixed placeholder of caa.eei (eei.standin.cs).
    static class loc
    {
        public static string aGE() => global::caa.eei.Placeholder;
        public static string aHg() => global::caa.eei.Placeholder;
        public static string aHH() => global::caa.eei.Placeholder;
        public static string aHh() => global::caa.eei.Placeholder;
        public static string aHI() => global::caa.eei.Placeholder;
        public static string aHi() => global::caa.eei.Placeholder;
        public static string aHj() => global::caa.eei.Placeholder;
        public static string aHJ() => global::caa.eei.Placeholder;
        public static string aIK() => global::caa.eei.Placeholder;
        public static string aIk() => global::caa.eei.Placeholder;
        public static string aIL() => global::caa.eei.Placeholder;
        public static string aIl() => global::caa.eei.Placeholder;
        public static string aIM() => global::caa.eei.Placeholder;
        public static string aIm() => global::caa.eei.Placeholder;
    }
}
