namespace Torrinex
{
    /// <summary>
    /// A plain stand-in for a hidden-string table: the members' names are codes and their text is not in the project,
    /// so every member reads the one fixed placeholder of caa.eei (eei.standin.cs).
    /// </summary>
    public static class CoreText
    {
        public const string KkG = global::caa.eei.Placeholder;
        public const string KkN = global::caa.eei.Placeholder;
        public const string KkL = global::caa.eei.Placeholder;
        public const string KkP = global::caa.eei.Placeholder;
        public const string faq = global::caa.eei.Placeholder;
        public const string KkT = global::caa.eei.Placeholder;
        public const string KkB = global::caa.eei.Placeholder;
        public const string KkU = global::caa.eei.Placeholder;
        public const string KkW = global::caa.eei.Placeholder;
        public const string KkX = global::caa.eei.Placeholder;
        public const string KkC = global::caa.eei.Placeholder;
        public const string KkV = global::caa.eei.Placeholder;
        public const string Kkh = global::caa.eei.Placeholder;
        public const string Kki = global::caa.eei.Placeholder;
        public const string Kka_ = global::caa.eei.Placeholder;
        public const string Kkm = global::caa.eei.Placeholder;
        public const string Kkn = global::caa.eei.Placeholder;
        public const string Kko = global::caa.eei.Placeholder;
        public const string Kks = global::caa.eei.Placeholder;
        public const string Kkt = global::caa.eei.Placeholder;
        public const string Kku = global::caa.eei.Placeholder;
        public const string KkD = global::caa.eei.Placeholder;
        public const string Kkw = global::caa.eei.Placeholder;
        public const string Kkv = global::caa.eei.Placeholder;
        public const string Kkx = global::caa.eei.Placeholder;
        public const string Kky = global::caa.eei.Placeholder;
        public const string Kkz = global::caa.eei.Placeholder;
        public const string Kk_ = global::caa.eei.Placeholder;
        public const string KkA = global::caa.eei.Placeholder;
        public const string KlK = global::caa.eei.Placeholder;
        public const string KlL = global::caa.eei.Placeholder;
        public const string Kk0 = global::caa.eei.Placeholder;
        public const string Kk1 = global::caa.eei.Placeholder;
        public const string Kk2 = global::caa.eei.Placeholder;
        public const string Kk3 = global::caa.eei.Placeholder;
        public const string Kk4 = global::caa.eei.Placeholder;
        public const string Kk5 = global::caa.eei.Placeholder;
        public const string Kk6 = global::caa.eei.Placeholder;
        public const string Kk7 = global::caa.eei.Placeholder;
        public const string Kk8 = global::caa.eei.Placeholder;
        public const string Kk9 = global::caa.eei.Placeholder;
        public const string Kla = global::caa.eei.Placeholder;
        public const string Klb = global::caa.eei.Placeholder;
        public const string Klc = global::caa.eei.Placeholder;
        public const string Kld = global::caa.eei.Placeholder;
        public const string Kle = global::caa.eei.Placeholder;
        public const string Klf = global::caa.eei.Placeholder;
        public const string Klg = global::caa.eei.Placeholder;
        public const string Klh = global::caa.eei.Placeholder;
        public const string Kli = global::caa.eei.Placeholder;
        public const string Klj = global::caa.eei.Placeholder;
        public const string KkQ = global::caa.eei.Placeholder;
        public const string KkR = global::caa.eei.Placeholder;
        public const string KkS = global::caa.eei.Placeholder;
        public const string KkY = global::caa.eei.Placeholder;
        public const string KkZ = global::caa.eei.Placeholder;
        public const string Kka = global::caa.eei.Placeholder;
        public const string Kkb = global::caa.eei.Placeholder;
        public const string Kkc = global::caa.eei.Placeholder;
        public const string Kkd = global::caa.eei.Placeholder;
        public const string Kke = global::caa.eei.Placeholder;
        public const string Kkf = global::caa.eei.Placeholder;
        public const string Kkg = global::caa.eei.Placeholder;
        public const string Kkj = global::caa.eei.Placeholder;
        public const string Kkk = global::caa.eei.Placeholder;
        public const string Kkl = global::caa.eei.Placeholder;
        public const string Kkp = global::caa.eei.Placeholder;
        public const string Kkq = global::caa.eei.Placeholder;
        public const string Kkr = global::caa.eei.Placeholder;
        public const string Klk = global::caa.eei.Placeholder;
        public const string Kll = global::caa.eei.Placeholder;
        public const string Klm = global::caa.eei.Placeholder;
        public const string Kln = global::caa.eei.Placeholder;
        public const string Klo = global::caa.eei.Placeholder;
        public const string Klp = global::caa.eei.Placeholder;
        public const string Klq = global::caa.eei.Placeholder;
        public const string Klr = global::caa.eei.Placeholder;
        public const string Kls = global::caa.eei.Placeholder;
        public const string Klt = global::caa.eei.Placeholder;
        public const string Klu = global::caa.eei.Placeholder;
        public const string Klv = global::caa.eei.Placeholder;
        public const string Klw = global::caa.eei.Placeholder;
        public const string Klx = global::caa.eei.Placeholder;
        public const string Kly = global::caa.eei.Placeholder;
        public const string Klz = global::caa.eei.Placeholder;
        public const string KlA = global::caa.eei.Placeholder;
        public const string KlB = global::caa.eei.Placeholder;
        public const string KlC = global::caa.eei.Placeholder;
        public const string KlD = global::caa.eei.Placeholder;
        public const string KlE = global::caa.eei.Placeholder;
        public const string KlF = global::caa.eei.Placeholder;
        public const string KlG = global::caa.eei.Placeholder;
        public const string KlH = global::caa.eei.Placeholder;
        public const string KlI = global::caa.eei.Placeholder;
        public const string KlJ = global::caa.eei.Placeholder;
    }
}
