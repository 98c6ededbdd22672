namespace Torrinex
{
    // Keys and fallbacks of the menu text read through Strings.Text(key, fallback) in Presentation/GameMenu. The keys
    // name entries of the localised table. The fallbacks' names are numbers that hide their text: a plain stand-in for
    // that hidden-string table, each reads the one fixed placeholder of caa.eei (eei.standin.cs).
    public static class S
    {
        public const string uiKey17 = "ui.17";
        public const string uiKey26 = "ui.26";
        public const string uiKey34 = "ui.34";
        public const string uiKey38 = "ui.38";
        public const string uiKey61 = "ui.61";
        public const string uiKey268 = "ui.268";
        public const string uiKey270 = "ui.270";
        public const string uiKey276 = "ui.276";
        public const string uiKey291 = "ui.291";
        public const string uiKey292 = "ui.292";
        public const string uiKey343 = "ui.343";
        public const string uiKey378 = "ui.378";
        public const string uiKey379 = "ui.379";
        public const string uiKey388 = "ui.388";
        public const string uiKey430 = "ui.430";
        public const string uiKey442 = "ui.442";
        public const string uiKey444 = "ui.444";
        public const string uiKey446 = "ui.446";
        public const string uiKey447 = "ui.447";
        public const string uiKey448 = "ui.448";
        public const string uiKey449 = "ui.449";
        public const string uiKey450 = "ui.450";
        public const string uiKey451 = "ui.451";
        public const string uiKey464 = "ui.464";
        public const string uiKey481 = "ui.481";
        public const string uiKey484 = "ui.484";
        public const string uiKey485 = "ui.485";
        public const string uiKey486 = "ui.486";
        public const string uiKey487 = "ui.487";
        public const string uiKey488 = "ui.488";
        public const string uiKey489 = "ui.489";
        public const string uiKey490 = "ui.490";
        public const string uiKey492 = "ui.492";
        public const string uiKey493 = "ui.493";
        public const string uiKey495 = "ui.495";
        public const string uiKey504 = "ui.504";
        public const string uiKey505 = "ui.505";
        public const string uiKey510 = "ui.510";
        public const string uiKey524 = "ui.524";
        public const string uiKey538 = "ui.538";
        public const string uiKey546 = "ui.546";
        public const string uiKey547 = "ui.547";
        public const string uiKey553 = "ui.553";
        public const string uiKey554 = "ui.554";
        public const string uiKey572 = "ui.572";
        public const string uiKey574 = "ui.574";
        public const string uiKey579 = "ui.579";
        public const string uiKey599 = "ui.599";
        public const string uiKey604 = "ui.604";

        public const string uiFallback670 = global::caa.eei.Placeholder;
        public const string uiFallback673 = global::caa.eei.Placeholder;
        public const string uiFallback692 = global::caa.eei.Placeholder;
        public const string uiFallback704 = global::caa.eei.Placeholder;
        public const string uiFallback705 = global::caa.eei.Placeholder;
        public const string uiFallback721 = global::caa.eei.Placeholder;
        public const string uiFallback724 = global::caa.eei.Placeholder;
        public const string uiFallback725 = global::caa.eei.Placeholder;
        public const string uiFallback738 = global::caa.eei.Placeholder;
        public const string uiFallback765 = global::caa.eei.Placeholder;
        public const string uiFallback777 = global::caa.eei.Placeholder;
        public const string uiFallback779 = global::caa.eei.Placeholder;
        public const string uiFallback781 = global::caa.eei.Placeholder;
        public const string uiFallback784 = global::caa.eei.Placeholder;
        public const string uiFallback785 = global::caa.eei.Placeholder;
        public const string uiFallback786 = global::caa.eei.Placeholder;
        public const string uiFallback787 = global::caa.eei.Placeholder;
        public const string uiFallback797 = global::caa.eei.Placeholder;
        public const string uiFallback814 = global::caa.eei.Placeholder;
        public const string uiFallback820 = global::caa.eei.Placeholder;
        public const string uiFallback821 = global::caa.eei.Placeholder;
        public const string uiFallback823 = global::caa.eei.Placeholder;
        public const string uiFallback824 = global::caa.eei.Placeholder;
        public const string uiFallback825 = global::caa.eei.Placeholder;
        public const string uiFallback826 = global::caa.eei.Placeholder;
        public const string uiFallback827 = global::caa.eei.Placeholder;
        public const string uiFallback829 = global::caa.eei.Placeholder;
        public const string uiFallback830 = global::caa.eei.Placeholder;
        public const string uiFallback832 = global::caa.eei.Placeholder;
        public const string uiFallback859 = global::caa.eei.Placeholder;
        public const string uiFallback864 = global::caa.eei.Placeholder;
        public const string uiFallback865 = global::caa.eei.Placeholder;
        public const string uiFallback879 = global::caa.eei.Placeholder;
        public const string uiFallback953 = global::caa.eei.Placeholder;
        public const string uiFallback954 = global::caa.eei.Placeholder;
        public const string uiFallback962 = global::caa.eei.Placeholder;
        public const string uiFallback972 = global::caa.eei.Placeholder;
        public const string uiFallback973 = global::caa.eei.Placeholder;
        public const string uiFallback993 = global::caa.eei.Placeholder;
        public const string uiFallback994 = global::caa.eei.Placeholder;
        public const string uiFallback1035 = global::caa.eei.Placeholder;
        public const string uiFallback1042 = global::caa.eei.Placeholder;
        public const string uiFallback1139 = global::caa.eei.Placeholder;
        public const string uiFallback1738 = global::caa.eei.Placeholder;
        public const string priceFallback006 = global::caa.eei.Placeholder;
        public const string priceFallback008 = global::caa.eei.Placeholder;
        public const string priceFallback009 = global::caa.eei.Placeholder;
        public const string priceFallback010 = global::caa.eei.Placeholder;
    }
}
