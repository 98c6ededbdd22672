using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        /// <summary>One entry of the row list: what BuildPage adds, BuildRow draws and Activate runs.</summary>
        private sealed class Row
        {
            public string title, description, tag, section, stableId;
            public float gap, top;
            public bool locked, inlineChoice;
            public int unreadCount;
            public Action action;
            public Func<string> value;
            public Action<int> change;
            public Func<float> read;
            public Action<float> write;
            public float min, max;
            public Func<bool> unavailable;
            public GameAction? bindingAction;
            public Image[] bindingCells;
            public Text[] bindingLabels;
            public Image background, accent, valueBacking;
            public Text label, shown, hint;
            public Slider slider;
            public ShopNewFlair shopFlair;
        }

        /// <summary>An entry of the back-stack: the page, its argument and the focused row.</summary>
        private sealed class Location
        {
            public MenuPage page;
            public int argument, selection;
            public string selectedTitle;
        }

        /// <summary>Where "Try settings" left the menu, to come back to it after the preview match.</summary>
        private sealed class SettingsTryContext
        {
            public Location location;
            public Location[] parents;
            public Vector2 scroll;
            public bool controllerColumn;
        }

        /// <summary>The shop state a try-on preview returns to.</summary>
        private sealed class ShopTryOnContext
        {
            public Oddment item;
            public int tab, selection, activity;
            public Quaternion rotation;
            public bool previewStats;
            public Location[] parents;
            public string focus;
        }

        /// <summary>The post-match screen's steps, in the order they are shown.</summary>
        private enum PostMatchPhase { Result, Contribution, Scoreboard, Rewards }

        private enum SkinSaveResult { None, Saved, Failed }
    
        /// <summary>The menu's move and confirm cues, played by the menu's CourtAudio.</summary>
        private static class MenuSounds
        {
            static CourtAudio Audio => FindFirstObjectByType<GameMenu>()?.sound;
            public static void Confirm() => Audio?.MenuAccept();
            public static void Move() => Audio?.MenuMove();
        }

        /// <summary>Glyphs used as button labels.</summary>
        private static class MenuIcons
        {
            public const string RefreshIcon = "⟳", CaretIcon = "›", Submit = "OK", Back = "Later";
        }

        /// <summary>Art resources of the shop and wallet (Resources paths; MenuArt.Load falls back to the kingdom backdrop).</summary>
        private static class Art
        {
            public const string PaidSparks = "MenuArt/paid-sparks", PurchasedLight = "MenuArt/purchased-light", Star = "MenuArt/star";
        }

        /// <summary>The post-match contribution kinds, as MatchStatIcon draws them.</summary>
        private static class MatchMeasurements
        {
            public const string Damage = "burst", Defense = "key", Magic = "sun", Support = "people", Hearth = "crown";
        }

        /// <summary>The outcome states a match report can be held in (MatchReport.resultConfirmation).</summary>
        private static class ResultConfirmation
        {
            public const string AbuseReview = "abuse-review", SeriousReview = "serious-review", StaleRoom = "stale-room";
        }

        /// <summary>How a Syrinoring cast is commissioned: paid, an administrator's local test of an
        /// earlier job, or an administrator's cast without payment.</summary>
        private enum SyrinorCommitIntent { StandardTransaction, LocalTest, AdminOverride }

        /// <summary>The notice shown after naming the match's replay.</summary>
        private sealed class MatchPostSaveCopy
        {
            public static readonly MatchPostSaveCopy SAVED = new MatchPostSaveCopy("Replay name saved.");
            public static readonly MatchPostSaveCopy UNSAVED = new MatchPostSaveCopy("The replay name could not be saved.");
            public readonly string Notice;
            MatchPostSaveCopy(string notice) => Notice = notice;
        }

        /// <summary>The replay of the match just played, as the post-match screen offers it.</summary>
        private static class TrialsStore
        {
            static MatchExperience Experience => FindFirstObjectByType<MatchExperience>();

            public static MatchReplayData Run => Experience?.Recording;

            /// <summary>Names the recording of this report; false when it is not the current recording.</summary>
            public static bool NameRun(MatchReport report, string name)
            {
                var experience = Experience;
                var recording = experience?.Recording;
                if (recording == null || report == null || recording.report.id != report.id) return false;
                recording.report.replayName = CollectorRecipes.Clean(name ?? "", 60);
                _ = experience.SaveReplayNameAsync(recording);
                return true;
            }
        }
    
        /// <summary>
        /// Which shop releases this account has not seen yet. The newest release seen is kept per account in
        /// PlayerPrefs: visiting the shop acknowledges everything listed; dismissing the Home notice hides the notice only.
        /// </summary>
        private sealed class ShopDiscovery
        {
            const string SeenKey = "Torrinex.ShopSeen.", NoticeKey = "Torrinex.ShopNoticeDismissed.";
            string account;
            Oddment[] fresh = Array.Empty<Oddment>();

            public void SetAccount(string id) => account = id;

            public void Receive(IEnumerable<Oddment> released)
            {
                string seen = account == null ? "" : PlayerPrefs.GetString(SeenKey + account, "");
                fresh = released.Where(item => string.CompareOrdinal(item.shopReleasedAt, seen) > 0)
                    .OrderByDescending(item => item.shopReleasedAt, StringComparer.Ordinal).ToArray();
            }

            public Oddment Featured => fresh.Length > 0 ? fresh[0] : null;
            public bool Visible => account != null && Featured != null;
            public Oddment NoticeFeatured => Visible && PlayerPrefs.GetString(NoticeKey + account, "") != Featured.shopReleasedAt ? Featured : null;
            public string Heading => fresh.Length == 1 ? "New in the shop" : fresh.Length + " new in the shop";

            public void Acknowledge()
            {
                if (account == null || Featured == null) return;
                PlayerPrefs.SetString(SeenKey + account, Featured.shopReleasedAt);
                PlayerPrefs.Save();
                fresh = Array.Empty<Oddment>();
            }

            public void DismissNotice()
            {
                if (account == null || Featured == null) return;
                PlayerPrefs.SetString(NoticeKey + account, Featured.shopReleasedAt);
                PlayerPrefs.Save();
            }
        }
    
        /// <summary>The private-build request body: which release, for which platform.</summary>
        [Serializable]
        private sealed class PrivateUpdateQuery
        {
            public string id, platform;
        }

        /// <summary>The private-build reply: the release as the server knows it and its signed download address.</summary>
        [Serializable]
        private sealed class PrivateDownload
        {
            public PublishedGameRelease release;
            public string url;
        }
    }
}
