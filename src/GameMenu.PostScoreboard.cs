/*
 * Builds and runs the post-match results screen, along with the dialogs opened from it and a
 * little static update-check state. BuildPostScoreboard lays out the page once from a
 * MatchExperience and its MatchReport. It creates the backdrop, the score and stat cards, the XP
 * and goal lines, and a bottom row of action buttons chosen from the online room and party state.
 * It ends with either the lobby or a character stage. UpdatePostMatch then runs every frame. It
 * compares stored fields (postConfirmationShown, postXpState, postSaveNotice) with live report and
 * RankedMatch state, rebuilds the page or refreshes labels on any change, animates reward
 * counters, and routes navigation input. Most later methods are button handlers.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PlayFab;
using PlayFab.AuthenticationModels;
using PlayFab.ClientModels;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        /// <summary>
        /// Builds every element of the scoreboard phase. Later fields (postXpTitle, postLobbyVote,
        /// postLandingAction and others) are assigned here and read by the per-frame update and the
        /// lobby refresh.
        /// </summary>
        void BuildPostScoreboard(MatchExperience exp, MatchReport report)
        {
            // The panel is anchored from the left edge to screen centre, with its right offset
            // pulled in by 800. The podium is 800 wide with a left pivot placed at -800 from
            // centre. The two therefore meet edge to edge, and the gradient fills the last 800
            // units up to the centre.
            var panel = Rect("scoreboard_panel", collectorSurface.transform, 0f, 0f, 0f, 0f);
            panel.anchorMin = Vector2.zero; panel.anchorMax = new Vector2(.5f, 1f);
            panel.offsetMin = Vector2.zero; panel.offsetMax = new Vector2(-800f, 0f);
            panel.gameObject.AddComponent<Image>().color = MenuArt.Surface;
            // Backdrops have raycasting turned off so clicks fall through to the controls drawn
            // above them. Sibling indexes 1 and 2 keep them under later children.
            panel.GetComponent<Image>().raycastTarget = false;
            panel.SetSiblingIndex(1);
            var podium = Rect("scoreboard_podium", collectorSurface.transform, 0f, 0f, 800f, 0f);
            podium.anchorMin = new Vector2(.5f, 0f); podium.anchorMax = new Vector2(.5f, 1f);
            podium.pivot = new Vector2(0f, .5f); podium.anchoredPosition = new Vector2(-800f, 0f);
            podium.sizeDelta = new Vector2(800f, 0f); podium.SetSiblingIndex(2);
            var podiumGradient = podium.gameObject.AddComponent<MenuGradient>();
            podiumGradient.left = MenuArt.Surface;
            podiumGradient.raycastTarget = false;
            // Remembers which confirmation state this build shows; UpdatePostMatch rebuilds the
            // page when the report's value differs.
            postConfirmationShown = report.resultConfirmation;
            // A confirmed outcome gets a 58-point title, any other state a smaller 40-point one.
            PostLabel(MatchResultConfirmation.Title(report, exp.LocalSlot),
                72f, 62f, MenuRowWidth, 80f, report.OutcomeConfirmed ? 58 : 40, Paper, true);
            // A forfeit is reported only for modes listed in MatchModes.Online, and only when the
            // local slot won that way.
            bool forfeit = Array.IndexOf(MatchModes.Online,report.mode) >= 0 && report.WonByForfeit(exp.LocalSlot);
            // The first matching case wins: forfeit (the game text for more than two players, the
            // duel text otherwise), then a confirmed mercy end, then a confirmed normal end
            // (duration plus match description), then either review state, then a stale room, and
            // finally not-rated.
            string sub = forfeit ? report.players.Length > 2 ? Copy.Get("settled.game.forfeit") : Copy.Get("settled.duel.forfeit")
                : report.OutcomeConfirmed && MercyRule.EndedMatch(report) ? TimeLabel(report.duration) + Copy.Get("settled.game.mercy")+8+Copy.Get("settled.game.mercyEnd")
                : report.OutcomeConfirmed ? TimeLabel(report.duration)+Copy.Get("common.middot")+MatchLabel.DescribeCurrent(world)
                : report.resultConfirmation==ResultConfirmation.AbuseReview || report.resultConfirmation==ResultConfirmation.SeriousReview ? Copy.Get("settled.review.title")
                : report.resultConfirmation==ResultConfirmation.StaleRoom ? Copy.Get("settled.cancelled.title")
                : Copy.Get("settled.notRated.title");
            // Muted 18-point subtitle sits directly under the title.
            PostLabel(sub, 72f, 143f, MenuRowWidth, 28f, 18, PostMuted, false);
            // Card behind the two score rows.
            PostCardAt("scoreboard_score", 72f, WardrobeTabsX, MenuRowWidth, 108f);
            // Team matches have more than two players. The opposing team is 1 minus the local
            // team, so team indexes are expected to be 0 and 1; for example, local team 1 gives
            // opponent team 0.
            bool teams = report.players.Length > 2;
            int my=exp.LocalTeam, opp=1-my;
            // Row 0 is always the local side, at y 192, and row 1 is at y 238; each row reads
            // report.score by team.
            for (int row=0; row<2; row++) {
                int team = row==0 ? my : opp;
                float y = 192+row*46;
                // Team matches label rows "you" and "them". Duels show player names, with the
                // other player's slot taken as 1 minus the local slot.
                PostLabel(teams ? row==0 ? Copy.Get("common.team.you") : Copy.Get("common.team.them")
                    : exp.PlayerName(row==0 ? exp.LocalSlot : 1-exp.LocalSlot), 92f,y,298f,WardrobeTabHeight,23,
                    Paper, row==0);
                // The score sits right-aligned in a 66-wide column at x 402, next to the 298-wide
                // name.
                PostLabel(report.score[team].ToString(Copy.Get("format.count")), 402f,y,66f,WardrobeTabHeight,32,Paper,true,TextAnchor.MiddleRight);
            }
            PostCardAt("scoreboard_stats", 72f, 304f, MenuRowWidth, 148f);
            // Stats come from the local player's entry only.
            var me = report.players[exp.LocalSlot];
            string[] statLabels={Copy.Get("stat.goals"),Copy.Get("stat.saves"),Copy.Get("stat.points")}; string[] statNames={Copy.Get("goal.title"),Copy.Get("stats.saves"),Copy.Get("stats.rounds")};
            int[] values={me.goals,me.saves,me.points};
            // Three columns 128 apart start at x 92, 220 and 348. Each has an icon, then a value
            // and caption offset right by WardrobeTabHeight.
            for (int i=0;i<3;i++) { float x=92+i*128; PostIcon(x,320f,statLabels[i]);
                PostLabel(values[i].ToString(Copy.Get("format.count")),x+WardrobeTabHeight,316f,72f,38f,27,Paper,true);
                PostLabel(statNames[i],x+WardrobeTabHeight,354f,72f,24f,15,PostMuted,false); }
            // Divider between the stat values and the reward lines at y 390.
            PostRule(92f,390f,376f);
            // With a cloud career the two XP labels start empty and are filled by
            // RefreshScoreboardXp, which UpdatePostMatch calls again whenever the ranked status
            // changes. Otherwise XP, sparks and level are computed locally from the report.
            if (exp.CloudCareer) {
                postXpTitle = PostLabel(Copy.Get("common.empty"), 92f, 396f, 376f, 28f, 19, Paper, true);
                postXpLine = PostLabel(Copy.Get("common.empty"), 92f, 424f, 376f, 24f, 16, PostMuted, false);
                RefreshScoreboardXp(exp, report);
            } else {
                var awarded = PostLabel(Copy.Get("reward.xp")+MatchReport.XP(report,exp.LocalSlot).ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix"),
                    92f,396f,220f,28f,19,Paper,true);
                // The sparks amount starts 18 units after the XP text, with the text width capped
                // at 220. For example, a preferred width of 140.3 rounds up to 141, so it starts
                // at 92+141+18 = 251 with width 468-251 = 217.
                float awardedEnd = 92f+Mathf.Min(220f, Mathf.Ceil(awarded.preferredWidth))+18f;
                CurrencyAmount(Rect("reward_spark", collectorPanel, awardedEnd, 394f, 468f-awardedEnd, 32f),
                    false,MatchReport.Sparks(report,exp.LocalSlot).ToString(Copy.Get("format.count")),19,Paper,Copy.Get("reward.xp"));
                // Predicted progress adds this match's XP to the XP held before the match.
                var prediction = CareerLevels.Progress(exp.PreviousXP+MatchReport.XP(report,exp.LocalSlot));
                PostLabel(Copy.Get("unit.level")+prediction.level+Copy.Get("common.colon")+prediction.xp.ToString(Copy.Get("format.count"))+Copy.Get("common.slash")+prediction.next.ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix"),
                    92f,424f,376f,24f,16,PostMuted,false);
            }
            // Bottom of the content column. It starts at 468, is pushed down by goal lines, and
            // later positions the notice.
            float point = 468f;
            var goals = ((Component)world).GetComponent<CourtGoals>();
            var tracker = goals != null ? goals.Tracker : null;
            // Goal lines appear only when the world has a CourtGoals component with a tracker and
            // CourtGoals.Counts allows it.
            if (tracker != null && CourtGoals.Counts(world)) {
                var homeField = world.Trials.Field;
                var next = CourtGoalsRecord.Shared.Next(homeField);
                float y = TrayWidth;
                // At most two goals completed this match are listed, 24 units apart.
                for (int i=0;i<tracker.DoneThisMatch.Count && i<2;i++) {
                    PostLabel(Copy.Get("goal.settledPrefix")+CourtGoalText.Name(tracker.DoneThisMatch[i]),
                    92f,y,376f,24f,16,Paper,true); y+=24f;
                }
                // The next goal line adds its tier and how many goals of that tier are complete on
                // the home field, out of the tier size.
                if (next != null) {
                    PostLabel(Copy.Get("goal.go")+CourtGoalText.Name(next.Value)+Copy.Get("common.middot")
                    +CourtGoalText.TierName(CourtGoalText.Tier(next.Value))+Copy.Get("format.pairCompleted")
                    +CourtGoalsRecord.Shared.CountTier(homeField,CourtGoalText.Tier(next.Value))
                    +Copy.Get("format.of")+CourtGoalText.TierSize(CourtGoalText.Tier(next.Value)),
                    92f,y,376f,24f,16,PostMuted,false); y+=24f;
                }
                // Content bottom never rises above 468.
                point = Mathf.Max(468f,y+WatchResultSeconds);
            }
            var room = OnlineRoom.Instance;
            // lobbyOpen needs an active room with its post-match phase running. partyLobby also
            // needs a party room. stayReady covers a closed post lobby while still in a party.
            bool inRoom = room!=null && OnlineRoom.Active;
            bool lobbyOpen = inRoom && room.PostMatchActive;
            // Cleared on every build so the lobby refresh never reaches buttons from an earlier
            // page.
            postLobbyVote = null; postLobbyHome = null;
            var friends = PartyService.Instance;
            bool partyLobby = lobbyOpen && room.PartyRoom;
            bool stayReady = inRoom && room.PostLobbyClosed && friends!=null && friends.InParty;
            Button primary;
            float actionX = 72f;
            // Places buttons left to right on the row at y 830: each is 230 wide with a 240 step,
            // so x = 72, 312, 552 and so on. The order of calls below is the on-screen order.
            Button DialogButton(string name, string label, Action action)
            {
                var button = PostButton(name, label, actionX, 830f, 230f, action);
                actionX += 240f;
                return button;
            }
            // The primary button is the first case that matches: rotation-room ready, party host
            // play again, rejoin party, find another after a forfeit, party vote, lobby ready, bot
            // sparring, offline rematch, and otherwise a disabled waiting button.
            if (inRoom && room.RotationRoom) primary = DialogButton(Copy.Get("post.ready"),Copy.Get("post.ready"),delegate{_=room.SendPostReady();});
            else if (partyLobby && room.IsHost) primary = postLobbyVote = DialogButton(Copy.Get("post.playAgain"),Copy.Get("post.playAgain"),()=>{room.RequestPostNextMode(0); RefreshPostLobby();});
            else if (stayReady) primary = DialogButton(Copy.Get("post.rejoinParty"),Copy.Get("post.rejoinParty"),RejoinParty);
            else if (forfeit && !partyLobby
                && (!inRoom || (!room.PartyRoom && !room.RotationRoom))
                && ((report.mode==Copy.Get("mode.quick") && friends!=null) || (report.mode==Copy.Get("mode.party") && inRoom)))
                primary = DialogButton(Copy.Get("post.findAnother"),Copy.Get("post.findAnother"),()=>FindAnotherMatch(report.mode,inRoom));
            else if (partyLobby) primary = postLobbyVote = DialogButton(Copy.Get("post.vote"),Copy.Get("post.vote"),()=>{room.RequestPostNextMode(0); RefreshPostLobby();});
            else if (lobbyOpen) primary = postLobbyVote = DialogButton(Copy.Get("post.readyUp"),Copy.Get("post.readyUp"),delegate{_=room.SendPostReady();});
            else if (!world.Networked && SparringFallback.Active && world.SecondPlayer==SecondPlayerMode.Bot) {
                primary=DialogButton(Copy.Get("post.findRanked"),Copy.Get("post.findRanked"),FindMatchAfterSparring);
                // Rematch and skip confirm the lobby, switch to the Rewards phase, set
                // lastPhaseSkip 9999 seconds back, and rebuild the page.
                DialogButton(Copy.Get("post.rematch"),Copy.Get("post.playAgain"),()=>{lobbyConfirmed=true; postPhase=PostMatchPhase.Rewards; lastPhaseSkip=Time.unscaledTime-9999f; BuildPage();});
            } else if (!world.Networked) primary=DialogButton(Copy.Get("post.rematch"),Copy.Get("post.playAgain"),()=>{lobbyConfirmed=true; postPhase=PostMatchPhase.Rewards; lastPhaseSkip=Time.unscaledTime-9999f; BuildPage();});
            else { primary=DialogButton(Copy.Get("post.waiting"),Copy.Get("post.waiting"),()=>{}); primary.interactable=false; }
            // Replay, stats and skip always follow the primary button, in that order.
            postReplayAction = DialogButton(Copy.Get("post.replay"),Copy.Get("replay.options"),ShowPostReplayOptions);
            var stats = DialogButton(Copy.Get("post.stats"),Copy.Get("stats.title"),ShowPostStats);
            DialogButton(Copy.Get("post.skip"),Copy.Get("menu.skip"),delegate{lobbyConfirmed=true; postPhase=PostMatchPhase.Rewards; lastPhaseSkip=Time.unscaledTime-9999f; BuildPage();});
            // The last button depends on role. A party-lobby host outside rotation votes for mode
            // 1, labelled party home only while in a party. Party members send ready and then
            // return. Everyone else exits, labelled leave when networked.
            if (partyLobby && room.IsHost && !room.RotationRoom)
                postLobbyHome = DialogButton(Copy.Get("post.partyHome"),friends!=null && friends.InParty ? Copy.Get("post.partyHome") : Copy.Get("post.home"),()=>{room.RequestPostNextMode(1); RefreshPostLobby();});
            else if ((partyLobby || stayReady) && friends!=null && friends.InParty)
                DialogButton(Copy.Get("post.leaveWithParty"),Copy.Get("post.leaveWithParty"),delegate{_=room.SendPostReady(); Return();});
            else DialogButton(Copy.Get("post.exit"),world.Networked ? Copy.Get("post.leave"): Copy.Get("menu.exit.home"),ReturnHome);
            // A disabled primary cannot be the landing action, so stats takes its place.
            postLandingAction=primary.interactable ? primary : stats;
            var backing = postNoticeBacking.GetComponent<RectTransform>();
            // The notice sits at least at y 776, or 4 below the content if that is lower. Content
            // ending at 520 gives 776; content ending at 800 gives 804.
            float noticeY = Mathf.Max(776f, point+4f);
            backing.anchoredPosition=new Vector2(72f,-noticeY); backing.sizeDelta=new Vector2(MenuRowWidth,ChipHeight);
            // Text is inset 24 right and 2 down from its backing. Equal min and max sizes fix the
            // font at 15 even with auto-resize.
            collectorNotice.rectTransform.anchoredPosition=new Vector2(96f,-(noticeY+2f));
            collectorNotice.rectTransform.sizeDelta=new Vector2(368f,38f);
            collectorNotice.fontSize=15; collectorNotice.resizeTextMinSize=15; collectorNotice.resizeTextMaxSize=15;
            collectorNotice.color=PostMuted;
            // An open lobby shows the lobby UI. A winner podium is added only outside team rooms,
            // with a confirmed outcome and winner 0 or 1.
            if (lobbyOpen) {
                BuildPostLobby(room);
                if (!room.TeamRoom && report.OutcomeConfirmed && report.winner>=0 && report.winner<2)
                    BuildOnlineWinnerPodium(exp,report);
            } else {
                // Without a lobby, the local wizard is rendered into a RawImage at x 820.
                var stageRect = Rect("post_collector", collectorPanel, 820f, CollectionCardHeight, 690f, 550f);
                collectorStage = stageRect.gameObject.AddComponent<CollectorStage>();
                collectorStage.Build(new CollectorWallSnapshot(), world.LocalWizard.appearance, true, true, 1.2545455f);
                stageRect.gameObject.AddComponent<RawImage>().texture=collectorStage.Texture;
                // A loss plays emote 0 on the stage; a win instead gets an emotes button.
                if (!report.Won(exp.LocalSlot)) collectorStage.Emote(0);
                if (report.Won(exp.LocalSlot)) PostButton("post_emotes",Copy.Get("menu.emotes"),1050f,752f,230f,OpenVictoryEmotes);
            }
            // postSaveNotice records the shown text so UpdatePostMatch only pushes later changes.
            collectorNotice.text = exp.SaveNotice;
            postSaveNotice=exp.SaveNotice;
            // Focus goes to primary even when it is disabled.
            collectorFocus.Focus(primary);
        }
        /// <summary>
        /// Party mode only acts inside a room, where it leaves and searches, and never returns
        /// home. Other modes need the party service. In an active room the player leaves and
        /// searches again; otherwise the search starts from the menus and the screen returns home.
        /// </summary>
        void FindAnotherMatch(string mode,bool inRoom)
        {
            var friends=PartyService.Instance;
            if (mode==Copy.Get("mode.party")) { if(inRoom)OnlineRoom.Instance.LeaveAndFindMatch(); return; }
            if (friends==null) return;
            if (inRoom && OnlineRoom.Active) { friends.LeaveAndSearchAgain(); return; }
            friends.SearchAgainOnMenus(); ReturnHome();
        }
        /// <summary>
        /// Shows the winner's wizard in a smaller stage at x 520. It does nothing if that seat has
        /// no appearance.
        /// </summary>
        void BuildOnlineWinnerPodium(MatchExperience exp,MatchReport report)
        {
            var look=world.Seat(report.winner)?.appearance;
            if (look==null) return;
            bool won=report.Won(exp.LocalSlot);
            PostLabel(exp.PlayerName(report.winner),520f,160f,308f,WardrobeTabsY,21,Paper,true,TextAnchor.MiddleCenter);
            var rect=Rect("post_collector",collectorPanel,520f,216f,308f,474f);
            collectorStage=rect.gameObject.AddComponent<CollectorStage>();
            // The fourth argument is whether the local player won.
            collectorStage.Build(new CollectorWallSnapshot(),look,true,won,.64978904f);
            // When the local player lost, the winner's wardrobe look (via CopyLook) and skin are
            // applied to the stage wizard.
            if (!won && look.Wardrobe!=null) { var wardrobe=collectorStage.Wizard.GetComponent<WizardAppearance>().Wardrobe; wardrobe.SetLook(look.Wardrobe.CopyLook(), false); wardrobe.SetSkin(look.Wardrobe.Skin); }
            rect.gameObject.AddComponent<RawImage>().texture=collectorStage.Texture;
            // Only the winner gets the emotes button.
            if (won) PostButton("post_emotes",Copy.Get("menu.emotes"),540f,714f,268f,OpenVictoryEmotes);
        }
        /// <summary>
        /// Three buttons 66 apart from y 140. Each lambda captures its own copy of the index, so
        /// the loop variable's final value is never shared. Networked matches send the emote to the
        /// room; offline it plays on the local stage.
        /// </summary>
        void OpenVictoryEmotes()
        {
            var panel=BeginDialog(Copy.Get("menu.emotes"),Copy.Get("common.empty"),null,680,420,true);
            string[] names={Copy.Get("emote.bow"),Copy.Get("emote.wave"),Copy.Get("menu.emotes")};
            for (int i=0;i<3;i++) { int emote=i; DialogButton(panel,"emote_"+i,names[i],32f,140+i*66,616,()=>{if(world.Networked)_=OnlineRoom.Instance.SendEmote(emote);else collectorStage.Emote(emote);}); }
            dialogFocus.First();
        }
        /// <summary>
        /// Opens the feedback dialog. Focus returns to the control active before it.
        /// </summary>
        void ShowHearthNotes()
        {
            var returnControl=collectorFocus?.Current;
            // Ratings are cloned from the last feedback so cycling them changes nothing stored
            // until Send. A missing array becomes three zeros.
            int[] ratings=HearthFeedback.Last?.ratings!=null?(int[])HearthFeedback.Last.ratings.Clone():new int[3];
            // Arrays shorter than three are replaced; only the first three entries of a longer
            // array are used.
            if (ratings.Length<3) ratings=new int[3];
            var panel=BeginDialog(Copy.Get("notes.title"),Copy.Get("notes.help"),delegate{Back(returnControl);},760,470,true);
            var rows=new Button[3];
            // Each press cycles a rating 0→1→2→0 and rewrites that row's text through Word.
            for (int i=0;i<3;i++) { int q=i; rows[q]=DialogButton(panel,"note_"+q,Word(q),32f,160+q*62,696,()=>{ratings[q]=(ratings[q]+1)%3; rows[q].GetComponentInChildren<Text>().text=Word(q);});}
            // Send is enabled only when HearthFeedback.Last exists and checks again when pressed;
            // it saves the ratings and finishes with the feedback notice.
            DialogButton(panel,"notes_send",Copy.Get("notes.send"),32f,366f,330,()=>{if(HearthFeedback.Last==null)return;HearthFeedback.SaveRatings(ratings);FinishReport(HearthFeedback.Notice);},HearthFeedback.Last!=null,true);
            DialogButton(panel,"notes_close",Copy.Get("common.close"),398f,366f,330,CloseDialog);
            dialogFocus.First();
            // The row text is the question, a separator, and the word for the current rating: 0
            // "—", 1 "Yes", 2 "No".
            string Word(int q)=>HearthFeedback.QuestionsFor(world.tuning)[q]+"  ·  "+new[]{"—","Yes","No"}[ratings[q]];
        }
        /// <summary>
        /// Opening replay options first clears post-match ready if a lobby is running.
        /// </summary>
        void ShowPostReplayOptions()
        {
            if (OnlineRoom.Instance!=null && OnlineRoom.Instance.PostMatchActive) OnlineRoom.Instance.SetPostReady(false);
            // A replay needs at least two recorded frames; without them the watch, save and name
            // buttons are disabled.
            var exp=((Component)world).GetComponent<MatchExperience>(); bool ready=exp.Recording.frames.Count>=2;
            var panel=BeginDialog(Copy.Get("replay.options"),ready?Copy.Get("copy.replyd03b4e"):Copy.Get("copy.replydecf04"),null,760,490,true);
            // Watch and save clear collector focus and run through DeferredMenu instead of
            // switching immediately.
            DialogButton(panel,"post_replay_watch",Copy.Get("common.watch"),32f,174,696,()=>{collectorFocus?.Clear();DeferredMenu(()=>{StartMatchReplay(TrialsStore.Run);});},ready,true);
            DialogButton(panel,"post_replay_save",Copy.Get("replay.save"),32f,240,696,()=>{collectorFocus?.Clear();DeferredMenu(()=>{OpenReplayLibrary(TrialsStore.Run);});},ready);
            DialogButton(panel,"post_replay_name",Copy.Get("copy.replyc27fd4"),32f,306,696,NamePostMatchReplay,ready);
            DialogButton(panel,"post_replay_close",Copy.Get("common.close"),HomeNoticeWidth,384f,328,CloseDialog);
            dialogFocus.First();
        }
        /// <summary>
        /// Full stats dialog with two tables. Teams make it 805 tall instead of 735. More than four
        /// players (wide) shrinks rows from 32 to 28.
        /// </summary>
        void ShowPostStats()
        {
            var exp=((Component)world).GetComponent<MatchExperience>(); var report=exp.Report;
            var returnControl=collectorFocus?.Current;
            bool teams=report.players.Length>2, wide=report.players.Length>4;
            var box=BeginDialog(Copy.Get("copy.replayb3cb59"),Copy.Get("common.empty"),()=>Back(returnControl),1240,teams?805:735,false);
            PostDialogPanel(box); collectorFocus?.Clear();
            Label(box,Copy.Get("copy.reply346634"),ChipHeight,28,650,28,15,PostMuted,true,TextAnchor.UpperLeft);
            Label(box,Copy.Get("copy.replayb3cb59"),ChipHeight,63,780,55,36,Paper,true,TextAnchor.UpperLeft);
            Label(box,TimeLabel(report.duration)+Copy.Get("settled.game.suffix")+MatchLabel.DescribeCurrent(world),ChipHeight,121,780,32,19,PostMuted,false,TextAnchor.UpperLeft);
            Label(box,report.TeamScore(exp.LocalSlot)+Copy.Get("copy.replayd49608")+report.OpponentScore(exp.LocalSlot),
                940,53,CollectionGridX,62,46,Paper,true,TextAnchor.MiddleRight);
            Label(box,MatchResultConfirmation.Title(report, exp.LocalSlot).ToUpperInvariant(),940,119,CollectionGridX,26,15,PostMuted,true,TextAnchor.MiddleRight);
            // Draws a title, right-aligned column headers and one row per player, highlighting the
            // local slot.
            void Section(string title, float y, string[] labels, Func<MatchStats, string[]> values)
            {
                // The column width shares 1240 minus both margins and the 300-wide name column
                // across the labels. For example, 6 labels share 940-2·ChipHeight.
                float column = (1240f - 2f * ChipHeight - 300f) / labels.Length, rowHeight = wide ? 28f : 32f;
                Label(box, title, ChipHeight, y, 300f, 28f, 17, Paper, true, TextAnchor.UpperLeft);
                for (int c = 0; c < labels.Length; c++)
                    Label(box, labels[c], ChipHeight + 300f + c * column, y, column, 28f, 14, PostMuted, true, TextAnchor.UpperRight);
                for (int p = 0; p < report.players.Length; p++)
                {
                    // Rows start 34 below the title. With two players and 32-unit rows they sit at
                    // y+34 and y+66.
                    float rowY = y + 34f + p * rowHeight;
                    bool mine = p == exp.LocalSlot;
                    Label(box, exp.PlayerName(p), ChipHeight, rowY, 300f, rowHeight, 17, mine ? Paper : PostMuted, mine, TextAnchor.MiddleLeft);
                    string[] cells = values(report.players[p]);
                    // Cells beyond the header count are dropped.
                    for (int c = 0; c < cells.Length && c < labels.Length; c++)
                        Label(box, cells[c], ChipHeight + 300f + c * column, rowY, column, rowHeight, 17, mine ? Paper : PostMuted, mine, TextAnchor.MiddleRight);
                }
            }
            // Only points use the count format; the other counts use plain ToString.
            Section(Copy.Get("stats.net"),183,new[]{Copy.Get("stats.rounds"),Copy.Get("goal.title"),Copy.Get("stats.saves"),Copy.Get("stats.steals"),Copy.Get("stats.deflections"),Copy.Get("stats.knockdowns")},
                s=>new[]{s.points.ToString(Copy.Get("format.count")),s.goals.ToString(),s.saves.ToString(),s.steals.ToString(),s.deflections.ToString(),s.knockdowns.ToString()});
            // The second table starts at 452 for wide matches, 448 for teams and 411 otherwise,
            // leaving room for the first table's rows.
            Section(Copy.Get("stats.all"),wide?452:teams?448:411,new[]{Copy.Get("stats.touches"),Copy.Get("stats.emberJumps"),Copy.Get("stats.aerialGoals"),Copy.Get("stats.longGoals"),Copy.Get("stats.airTime"),Copy.Get("stats.pullTime"),Copy.Get("stats.distance")},
                s=>new[]{s.touches.ToString(),s.emberJumps.ToString(),s.aerialGoals.ToString(),s.longGoals.ToString(),
                s.airSeconds.ToString(Copy.Get("format.decimal2"))+Copy.Get("unit.seconds"),s.pullSeconds.ToString(Copy.Get("format.decimal2"))+Copy.Get("unit.seconds"),
                s.distance.ToString(Copy.Get("format.count"))+Copy.Get("copy.replayc7db26")});
            // Close sits lower in team matches to match the taller dialog.
            PostDialogButton(box,Copy.Get("stats.close"),Copy.Get("stats.closeLabel"),884f,teams?723:653,320,()=>Back(returnControl));
            dialogFocus.First();
        }
        /// <summary>
        /// Does nothing off the DuelResults page or before the notice exists. An empty or null
        /// message hides the backing.
        /// </summary>
        void SetPostNotice(string message)
        {
            if (collectorNotice==null || Page!=MenuPage.DuelResults) return;
            collectorNotice.text = message;
            if (postNoticeBacking != null) {
                postNoticeBacking.SetActive(!string.IsNullOrEmpty(message));
            }
        }
        /// <summary>
        /// Renames the match replay and reports the result in the notice: SAVED when NameRun
        /// returns true, otherwise UNSAVED.
        /// </summary>
        void NamePostMatchReplay()
        {
            var exp=((Component)world).GetComponent<MatchExperience>();
            // With gamepad hints an on-screen keyboard is used, with 254 as its last argument, and
            // the dialog below is skipped.
            if (gamepadHints) { OpenMenuKeyboard(Copy.Get("copy.replaydec637"),exp.Report.replayName??Copy.Get("common.empty"),false,name=>SetPostNotice(TrialsStore.NameRun(exp.Report,name)?MatchPostSaveCopy.SAVED.Notice:MatchPostSaveCopy.UNSAVED.Notice),false,254); return; }
            var box=BeginDialog(Copy.Get("copy.replaydec637"),Copy.Get("copy.replayfb318d"),null,960,380,true);
            var input=CredentialInput(box,Copy.Get("copy.replayab8b7c"),150f,exp.Report.replayName??Copy.Get("common.empty"),false,_=>{});
            input.contentType=InputField.ContentType.Standard;
            // The typed-dialog path caps names at 60 characters.
            input.characterLimit=60;
            DialogButton(box,Copy.Get("menu.save"),Copy.Get("copy.reply5758a8"),580f,260f,350f,()=>SetPostNotice(TrialsStore.NameRun(exp.Report,input.text)?MatchPostSaveCopy.SAVED.Notice:MatchPostSaveCopy.UNSAVED.Notice));
            input.ActivateInputField();
        }
        /// <summary>
        /// Fills the cloud-career XP labels. It is a no-op when they were not created. postXpState
        /// stores the status shown so UpdatePostMatch calls this again only on change.
        /// </summary>
        void RefreshScoreboardXp(MatchExperience exp, MatchReport report)
        {
            if (postXpTitle == null) {
                return;
            }
            postXpState = RankedMatch.MatchId == report.id ? RankedMatch.Status : RankedMatch.State.None;
            // An award is used only when RankedMatch refers to this report's id and has settled.
            var award = RankedMatch.MatchId==report.id && RankedMatch.Status==RankedMatch.State.Settled ? RankedMatch.Career : null;
            if (award != null) {
                var level = CareerLevels.Progress(award.after);
                // Level-up compares the level before the award with the level after; the title
                // then gains a suffix and turns teal.
                bool up = CareerLevels.Level(award.before) < level.level;
                postXpTitle.text = Copy.Get("reward.xp")+award.xp.ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix")+(up?Copy.Get("copy.reply185c6f"):Copy.Get("common.empty"));
                postXpTitle.color = up ? Teal : Paper;
                postXpLine.text = Copy.Get("unit.level")+level.level+Copy.Get("common.middot")+level.xp.ToString(Copy.Get("format.count"))+Copy.Get("common.slash")+level.next.ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix");
                return;
            }
            // Account-XP players without a settled award see waiting, settled or other text.
            if (exp.AccountXp) {
                bool waiting=RankedMatch.MatchId==report.id && RankedMatch.Status==RankedMatch.State.Waiting;
                postXpTitle.text=waiting?Copy.Get("copy.reply4be3cd"):RankedMatch.Status==RankedMatch.State.Settled?Copy.Get("career.saved.title"):Copy.Get("copy.replyb08392");
                postXpLine.text=waiting?Copy.Get("copy.reply78c7de"):RankedMatch.Status==RankedMatch.State.Settled?Copy.Get("copy.reply7ae228"):Copy.Get("copy.replya9cd15");
                return;
            }
            // All remaining cases show the mode's reason for giving no XP.
            postXpTitle.text = MatchModes.NoXpReason(report);
            postXpLine.text = Copy.Get("copy.reply98c099");
        }
        /// <summary>
        /// The bar width is 670 × xp / next, with next clamped to at least 1. For example, 300 of
        /// 1000 gives 201.
        /// </summary>
        void ShowLevelProgress(int before,int total)
        {
            var p=CareerLevels.Progress(total); bool up=p.level>CareerLevels.Level(before);
            postProgress.text=Copy.Get("unit.level")+p.level+Copy.Get("common.middot")+p.xp.ToString(Copy.Get("format.count"))+Copy.Get("common.slash")+p.next.ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix")+(up?Copy.Get("copy.reply185c6f"):Copy.Get("common.empty"));
            postProgress.color=up?Teal:Paper;
            postProgressFill.rectTransform.sizeDelta=new Vector2(670f*p.xp/Mathf.Max(1,p.next),WatchResultSeconds);
        }
        /// <summary>
        /// Runs every frame on the results page and always returns true. The first three rebuild
        /// checks return early so the new page is read next frame.
        /// </summary>
        bool UpdatePostMatch()
        {
            RefreshPostLobby();
            var exp=((Component)world).GetComponent<MatchExperience>();
            var report=exp.Report;
            // Pushes a new save notice only when it changed.
            if (postSaveNotice != exp.SaveNotice) {
                postSaveNotice = exp.SaveNotice;
                SetPostNotice(postSaveNotice);
            }
            // First completion before confirmation rebuilds the page.
            if (!postConfirmed && report!=null && report.complete) {
                BuildPage();
                return true;
            }
            if (report!=null && report.complete && postConfirmationShown!=report.resultConfirmation) {
                postConfirmationShown = report.resultConfirmation;
                BuildPage();
                return true;
            }
            // A ranked status change for this match during Rewards restarts the animation clock
            // and rebuilds; Unrated never triggers this.
            if (postPhase==PostMatchPhase.Rewards && RankedMatch.MatchId==report?.id
                && postRankedShown!=RankedMatch.Status
                && RankedMatch.Status!=RankedMatch.State.Unrated) {
                postBegan = Time.unscaledTime;
                BuildPage();
                return true;
            }
            // Refreshes the XP labels when the status shown no longer matches.
            if (postXpTitle != null && report != null
                && postXpState != (RankedMatch.MatchId==report.id ? RankedMatch.Status : RankedMatch.State.None))
                RefreshScoreboardXp(exp, report);
            float elapsed=Time.unscaledTime-postBegan;
            if (postConfirmed && postTotal!=null) {
                // An ease-out cubic over 1.6 s. At 0.8 s, t = 0.5 and eased = 0.875, so 16 points
                // show as 14.
                float t=Mathf.Clamp01(elapsed/1.6f), eased=1f-Mathf.Pow(1f-t,3f);
                // Contribution animates the local points. Rewards animates the ranked rating from
                // before toward before+delta, then local XP and sparks, then the cloud career XP.
                if (postPhase == PostMatchPhase.Contribution) postTotal.text = Mathf.RoundToInt(report.players[exp.LocalSlot].points * eased).ToString(Copy.Get("format.count"));
                else if (postPhase == PostMatchPhase.Rewards && postRankedChange != null && RankedMatch.Change != null) postTotal.text = Mathf.RoundToInt(RankedMatch.Change.before + RankedMatch.Change.delta * eased).ToString(Copy.Get("format.count"));
                else if (postPhase == PostMatchPhase.Rewards && !exp.CloudCareer) {
                    int xp=Mathf.RoundToInt(MatchReport.XP(report,exp.LocalSlot)*eased), sparks=Mathf.RoundToInt(MatchReport.Sparks(report,exp.LocalSlot)*eased), total=exp.PreviousXP+xp;
                    postTotal.text=Copy.Get("reward.xp")+xp.ToString()+Copy.Get("reward.suffix"); if(postReward!=null)postReward.text=sparks.ToString(Copy.Get("format.count")); ShowLevelProgress(exp.PreviousXP,total);
                } else if (postPhase==PostMatchPhase.Rewards && RankedMatch.Career!=null && postProgressFill!=null) {
                    var career = RankedMatch.Career; int xp = Mathf.RoundToInt(career.xp * eased);
                    postTotal.text = Copy.Get("reward.xp")+xp.ToString(Copy.Get("format.count"))+Copy.Get("reward.suffix"); ShowLevelProgress(career.before,career.before+xp);
                }
                // A reward tick plays at most every 0.13 s while the count is still moving.
                if (t>0f && t<1f && Time.unscaledTime >= rewardSoundAt) { sound?.RewardTick(); rewardSoundAt=Time.unscaledTime+.13f; }
            }
            // Escape or back first returns to the scoreboard phase and only leaves the page from
            // there.
            if ((Keyboard.current?.escapeKey.wasPressedThisFrame ?? false) || MenuNavigation.Back) {
                if (postPhase != PostMatchPhase.Scoreboard) SetPostPhase(PostMatchPhase.Scoreboard); else Back();
                return true;
            }
            // Navigation moves and confirms go to the collector focus.
            var move=navigation.Read(true, true); if(move!=Vector2Int.zero)collectorFocus?.Move(move);
            if(MenuNavigation.Confirm)collectorFocus?.Activate();
            return true;
        }
        static string InstalledUpdateVersion => Application.version;
        /// <summary>
        /// Passes the app version, the stored channel preference (defaulting to the empty copy) and
        /// the build stamp text (null when the resource is absent).
        /// </summary>
        static bool DevelopmentInstallation =>
            PrivateBuildUpdate.IsDevelopmentVersion(InstalledUpdateVersion,
                PlayerPrefs.GetString(Copy.Get("update.installedChannel"), Copy.Get("common.empty")),
                Resources.Load<TextAsset>(Copy.Get("update.buildStamp"))?.text);
        /// <summary>
        /// Visible on development installs when no latest release is known or its version differs,
        /// ignoring a leading 'v'; "v1.4.0" and "1.4.0" match.
        /// </summary>
        static bool PublicReturnVisible =>
            DevelopmentInstallation && (releaseUpdate.Latest == null
                || releaseUpdate.Latest.version.TrimStart('v') != InstalledUpdateVersion.TrimStart('v'));
        /// <summary>
        /// The prepared update takes priority, then the private build update, then the release
        /// check.
        /// </summary>
        public bool ReleaseNoticeVisible =>
            preparedUpdate.Available != null ? preparedUpdate.Visible
            : privateUpdate.Available != null ? privateUpdate.Visible
            : releaseUpdate.Visible;
        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so these statics start fresh
        /// each play session even when Unity keeps static fields between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetReleaseChecks()
        {
            releaseUpdate = new ReleaseUpdate();
            preparedUpdate = new PreparedPcUpdate();
            privateUpdate = new PrivateBuildUpdate();
            updateCheckStatus = Copy.Get("common.empty");
            nextPreparedCheck = nextReleaseCheck = 0f;
            checkingRelease = false;
        }
    }
}
