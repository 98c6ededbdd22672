using System.Collections.Generic;

namespace Torrinex
{
    // Text of the post-match pages (GameMenu.PostScoreboard.cs) by dotted key, the shop's notices (PlayFabShopInventory), and
    // the trial leaderboards' strings, which are entries of the caa.eei table read here in property form. The keys
    // that are hashes ("copy.reply…", "copy.replay…") are a plain stand-in for a hidden-string table: their text is
    // not in the project, so each reads the one fixed placeholder of caa.eei (eei.standin.cs).
    public static class Copy
    {
        public static class Auth
        {
            public const string notSignedIn = "Sign in to use the shop.";
        }

        public static class Core
        {
            public const string middleDot = " · ";
        }

        public static class Inventory
        {
            public const string changedDuringRefresh = "The inventory changed while it was being read. Try again.";
            public const string possiblyIncomplete = "The inventory may be incomplete. Try again.";
            public const string sparksCountInvalid = "The sparks balance on this account is invalid.";
            public const string paidSparksCountInvalid = "The paid sparks balance on this account is invalid.";
        }

        public static class Shop
        {
            // Currency codes passed to PurchaseAsync beside "RM" (real money): earned and paid sparks.
            public const string Spark = "gold";
            public const string paidSpark = "P";
            public const string notConfigured = "The shop is not set up for this build.";
            public const string notRefreshed = "not refreshed yet";
            public const string refreshed = "Shop refreshed.";
            public const string refreshedIn = "shop refreshed in ";
            public const string refreshRole = "role";
            public const string refreshCollectibles = "collectibles";
            public const string refreshCastings = "castings";
            public const string refreshCurrentOffers = "offers";
            public const string refreshWallet = "wallet";
            public const string refreshPreference = "preferences";
            public const string refreshPresentation = "presentation";
            public const string catalogInvalid = "The shop catalog could not be read.";
            public const string authenticationExpired = "Your sign-in expired. Sign in again to use the shop.";
            public const string busy = "The shop is busy. Try again in a moment.";
            public const string campaignOutfitUnavailable = "This outfit is not available in the current campaign.";
            public const string campaignCollectionUnavailable = "This collection is not available in the current campaign.";
            public const string campaignNotActive = "This campaign is not running right now.";
            public const string unknownCurrency = "That currency is not accepted here.";
            public const string realMoney = "Payment";
            public const string sparksWord = "Purchase";
            public const string couldNotVerify = "Your account could not be checked. Try again.";
            public const string purchasesUnavailable = "Purchases are not available in this build.";
            public const string outfitUnavailable = "This item is not in the shop.";
            public const string alreadyOwned = "You already own this.";
            public const string paymentAttemptMismatch = "An earlier purchase is still being confirmed. Finish it before buying something else.";
            public const string notAvailableRightNow = "This item is not available right now.";
            public const string priceChanged = "The price changed. Review it and try again.";
            public const string paymentNotConfirmedSuffix = " not confirmed yet. Nothing more is charged if you try again.";
            public const string storeNotLinked = "Play a match first to open your shop account.";
            public const string retryingCollectionSuffix = " Checking again...";
            public const string addedForever = "Added to your collection for good.";
            public const string offerExpired = "This offer has ended.";
            public const string itemUnavailable = "This item is no longer available.";
            public const string cannotBuyGift = "Gifts cannot be bought.";
            public const string specialUnavailable = "This special item is no longer available.";
            public const string noFreeClaim = "There is nothing free to claim.";
            public const string freeClaimClaimed = "You already claimed this.";
            public const string storeMaintenance = "The shop is down for maintenance. Try again later.";
            public const string purchaseNotMade = "The purchase was not made. ";
            public const string paidSparksUnchanged = "Your paid sparks are unchanged.";
            public const string sparksUnchanged = "Your sparks are unchanged.";
            public const string paymentOrRetryPossiblePrefix = "The ";
            public const string paymentOrRetryPossibleSuffix = " may have gone through. Check your collection before trying again.";
            public const string wardrobeModelUnavailable = "The wardrobe could not be saved for this model.";
            public const string wardrobeSaved = "Wardrobe saved.";
        }

        private static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>
        {
            ["common.empty"] = "",
            ["common.close"] = "Close",
            ["common.colon"] = ": ",
            ["common.middot"] = " · ",
            ["common.slash"] = "/",
            ["common.team.you"] = "YOUR TEAM",
            ["common.team.them"] = "THEIR TEAM",
            ["common.watch"] = "Watch",
            ["format.count"] = "N0",
            ["format.decimal2"] = "0.00",
            ["format.of"] = " of ",
            ["format.pairCompleted"] = " · ",
            ["unit.level"] = "Level ",
            ["unit.seconds"] = " s",
            ["reward.xp"] = "+",
            ["reward.suffix"] = " XP",
            ["career.saved.title"] = "Career saved",
            ["goal.title"] = "Goals",
            ["goal.go"] = "Next: ",
            ["goal.settledPrefix"] = "Done: ",
            ["stat.goals"] = "Goals",
            ["stat.saves"] = "Saves",
            ["stat.points"] = "Points",
            ["emote.bow"] = "Bow",
            ["emote.wave"] = "Wave",
            ["menu.emotes"] = "Emotes",
            ["menu.save"] = "post_replay_name_save",
            ["menu.skip"] = "Skip",
            ["menu.exit.home"] = "Home",
            // Match modes, as MatchModes names them.
            ["mode.quick"] = MatchModes.Quick1v1,
            ["mode.party"] = MatchModes.Party,
            ["notes.title"] = "Match Notes",
            ["notes.help"] = "Tell us what happened in this match. Your note is sent with the match report.",
            ["notes.send"] = "Send",
            // Post-match buttons: object names, then labels.
            ["post.ready"] = "Ready",
            ["post.playAgain"] = "Play Again",
            ["post.rejoinParty"] = "Rejoin Party",
            ["post.findAnother"] = "Find Another Match",
            ["post.vote"] = "Vote to Play Again",
            ["post.readyUp"] = "Ready Up",
            ["post.findRanked"] = "Find a Ranked Match",
            ["post.rematch"] = "post_rematch",
            ["post.waiting"] = "Waiting...",
            ["post.replay"] = "post_replay",
            ["post.stats"] = "post_stats",
            ["post.skip"] = "post_skip",
            ["post.partyHome"] = "Party Home",
            ["post.home"] = "Home",
            ["post.leaveWithParty"] = "Leave with Party",
            ["post.exit"] = "post_exit",
            ["post.leave"] = "Leave",
            ["replay.options"] = "Replay",
            ["replay.save"] = "Save to Library",
            ["stats.title"] = "Stats",
            ["stats.net"] = "Scoreboard",
            ["stats.all"] = "Everything",
            ["stats.rounds"] = "Points",
            ["stats.saves"] = "Saves",
            ["stats.steals"] = "Steals",
            ["stats.deflections"] = "Deflections",
            ["stats.knockdowns"] = "Knockdowns",
            ["stats.touches"] = "Touches",
            ["stats.emberJumps"] = "Ember Jumps",
            ["stats.aerialGoals"] = "Aerial Goals",
            ["stats.longGoals"] = "Long Goals",
            ["stats.airTime"] = "Air Time",
            ["stats.pullTime"] = "Pull Time",
            ["stats.distance"] = "Distance",
            ["stats.close"] = "post_stats_close",
            ["stats.closeLabel"] = "Close",
            ["settled.duel.forfeit"] = "Your opponent forfeited",
            ["settled.game.forfeit"] = "The other team forfeited",
            ["settled.game.mercy"] = " · ended early by the mercy rule at ",
            ["settled.game.mercyEnd"] = " goals",
            ["settled.game.suffix"] = " · ",
            ["settled.review.title"] = "Result under review",
            ["settled.cancelled.title"] = "Match cancelled: the room went stale",
            ["settled.notRated.title"] = "Not rated",
            // The private-build receipt and bundled stamp, as PrivateBuildUpdate reads them.
            ["update.installedChannel"] = PrivateBuildUpdate.InstalledKey,
            ["update.buildStamp"] = "internal/dev-version",
            // Replay options and naming.
            ["copy.replyd03b4e"] = global::caa.eei.Placeholder,
            ["copy.replydecf04"] = global::caa.eei.Placeholder,
            ["copy.replyc27fd4"] = global::caa.eei.Placeholder,
            ["copy.replaydec637"] = global::caa.eei.Placeholder,
            ["copy.replayfb318d"] = global::caa.eei.Placeholder,
            ["copy.replayab8b7c"] = global::caa.eei.Placeholder,
            ["copy.reply5758a8"] = global::caa.eei.Placeholder,
            // Stats sheet.
            ["copy.replayb3cb59"] = global::caa.eei.Placeholder,
            ["copy.reply346634"] = global::caa.eei.Placeholder,
            ["copy.replayd49608"] = global::caa.eei.Placeholder,
            ["copy.replayc7db26"] = global::caa.eei.Placeholder,
            // Rewards.
            ["copy.reply185c6f"] = global::caa.eei.Placeholder,
            ["copy.reply4be3cd"] = global::caa.eei.Placeholder,
            ["copy.reply78c7de"] = global::caa.eei.Placeholder,
            ["copy.reply7ae228"] = global::caa.eei.Placeholder,
            ["copy.replyb08392"] = global::caa.eei.Placeholder,
            ["copy.replya9cd15"] = global::caa.eei.Placeholder,
            ["copy.reply98c099"] = global::caa.eei.Placeholder,
        };

        public static string Get(string key) => Keyed.TryGetValue(key, out var text) ? text : key;

        // Entries of the caa.eei table (TrialLeaderboards).
        public static string BIL => global::caa.eei.BIL();
        public static string Bq => global::caa.eei.Bq();
        public static string CPA => global::caa.eei.CPA();
        public static string CPB => global::caa.eei.CPB();
        public static string CPa => global::caa.eei.CPa();
        public static string CeA => global::caa.eei.CeA();
        public static string CoR => global::caa.eei.CoR();
        public static string CoS => global::caa.eei.CoS();
        public static string CoT => global::caa.eei.CoT();
        public static string CoU => global::caa.eei.CoU();
        public static string CoV => global::caa.eei.CoV();
        public static string CoW => global::caa.eei.CoW();
        public static string CoX => global::caa.eei.CoX();
        public static string CoY => global::caa.eei.CoY();
        public static string CoZ => global::caa.eei.CoZ();
        public static string Cor => global::caa.eei.Cor();
        public static string Cos => global::caa.eei.Cos();
        public static string Cot => global::caa.eei.Cot();
        public static string Cou => global::caa.eei.Cou();
        public static string Cov => global::caa.eei.Cov();
        public static string Cow => global::caa.eei.Cow();
        public static string Cox => global::caa.eei.Cox();
        public static string Coy => global::caa.eei.Coy();
        public static string Coz => global::caa.eei.Coz();
        public static string E => global::caa.eei.E();
        public static string HH => global::caa.eei.HH();
        public static string bFn => global::caa.eei.bFn();
        public static string bFo => global::caa.eei.bFo();
        public static string bOV => global::caa.eei.bOV();
        public static string bOW => global::caa.eei.bOW();
        public static string bOX => global::caa.eei.bOX();
        public static string bOY => global::caa.eei.bOY();
        public static string bOZ => global::caa.eei.bOZ();
        public static string bOv => global::caa.eei.bOv();
        public static string bOw => global::caa.eei.bOw();
        public static string bOx => global::caa.eei.bOx();
        public static string bOy => global::caa.eei.bOy();
        public static string bOz => global::caa.eei.bOz();
        public static string boA => global::caa.eei.boA();
        public static string boB => global::caa.eei.boB();
        public static string boC => global::caa.eei.boC();
        public static string boa => global::caa.eei.boa();
        public static string bob => global::caa.eei.bob();
    }
}
