namespace Torrinex.Wording
{
    // Text of GameMenu.7 (replay names, settings history, campaign shop, wallet and top-up), read there as
    // Text.Group.Member through a using alias, because Torrinex files also import UnityEngine.UI.Text.
    public static class Text
    {
        public static class Terms
        {
            public const string Empty = "";
            public const string Closing = ".";
            public const string InvariantNumber = "0";
        }

        public static class Common
        {
            public const string Buy = "Buy";
            public const string Reset = "Reset";
        }

        public static class Manage
        {
            public const string SavingName = "Saving the replay name...";
            public const string NameSaved = "Replay saved as ";
            public const string NameFailed = "Replay name not saved: ";
            public const string NameRetry = "The name could not be saved. Try again.";
        }

        public static class Mode
        {
            public const string Settings = "Back";
            public const string Attract = "Home";
        }

        public static class Update
        {
            public const string Of = " / ";
        }

        public static class Render
        {
            public const string ProgressOpen = " (";
            public const string ProgressClose = "%)";
        }

        public static class Restore
        {
            public const string Queued = " · queued";
        }

        public static class Filters
        {
            // ReplayFilter.Name(...) for "no filter".
            public const string Everything = "Any";
        }

        public static class Settings
        {
            public const string SnapshotReason = "Saved by hand";
            public const string NothingRecorded = "Nothing to save: these settings are already recorded.";
            public const string SavedPrefix = "Saved ";
            public const string BeforeRestoreReason = "Before restoring";
            public const string RestoreTitle = "Restore settings?";
            public const string RestoreSeparator = "\n";
            public const string RestoreQuestion = "\nYour current settings are saved first.";
        }

        public static class Controls
        {
            public const string Back = "Back";
            public const string Menu = "Menu";
            public const string SyncSettings = "SyncSettings";
        }

        public static class Campaign
        {
            public const string ResetTitle = "Reset the campaign preview?";
            public const string ResetNotes = "Preview purchases are cleared. Nothing real was bought.";
            public const string BuyPrefix = "Buy ";
            public const string BuySuffix = "?";
            public const string PricePrefix = "Price: ";
            public const string PreviewUnit = " preview sparks";
            public const string SparksUnit = " sparks";
            public const string BalanceAfter = "\nBalance afterwards: ";
        }

        public static class Store
        {
            // shopCurrency for the paid currency, as ShopPrice reads it.
            public const string SparksCurrency = "P";
            public const string SparksPack = "SparksPackCard";
            public const string SparksAmount = "Sparks";
            public const string SparksSubtitle = "the paid currency";
            public const string Tops = "Top up in the store";
            public const string Collection = "Earned by playing";
            public const string AmountRow = "Amount";
        }

        public static class Fox
        {
            public const string Outfits = "OutfitsCard";
            public const string Stickers = "Embers";
            public const string OutfitsSubtitle = "earned in matches";
            public const string HandlePrice = "Buys outfits and collections in the shop.";
            public const string HandleAccessory = "Buys accessories and everyday pieces.";
        }

        public static class TopUp
        {
            public const string AmountPrefix = "You get ";
            public const string AmountSuffix = " sparks.";
            public const string RangePrefix = "Choose between ";
            public const string RangeJoin = " and ";
            public const string ExtraDigits = "00";
        }
    }
}
