using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu : MonoBehaviour
    {
        void ToggleTraySection(string id, bool? collapse = null)
        {
            var nextCollapsed = collapse ?? !trayCollapsed.Contains(id);
            if (nextCollapsed) trayCollapsed.Add(id);
            else trayCollapsed.Remove(id);
            // Keep focus on this section's header through the rebuild.
            trayFocusKey = FoldControlPrefix + id;
            BuildTray(true);
            sound?.MenuMove();
        }

        // ---- Party tray: the console's standing social card, in the world -----
        // The tray is its own small panel over the stage, built with the console's own draw
        // language so the two read as one family.
        void BuildTray(bool revealFocus = false)
        {
            var party = PartyService.Instance; if (party == null) return;
            bool rebuild = tray != null && trayContent != null;
            float keepY = rebuild ? trayContent.anchoredPosition.y : 0f;
            // Remember which control had focus so the rebuilt tray can return to it.
            if (!revealFocus && trayFocus?.Current != null && trayKeys.TryGetValue(trayFocus.Current, out var focusedKey))
                trayFocusKey = focusedKey;
            // Hide the old tray at once; Destroy only lands at frame end.
            if (tray != null)
            {
                tray.SetActive(false);
                Destroy(tray);
            }
            trayRevision = party.Revision;
            trayShownAt = Time.unscaledTime;
            trayKeys.Clear();
            trayFocus = new MenuFocusGroup(true);
            tray = new GameObject("CourtyardTray", typeof(RectTransform));
            tray.transform.SetParent(surface.transform, false);
            Stretch((RectTransform)tray.transform);
            // A light scrim behind the rail; tapping it closes the tray.
            tray.AddComponent<Image>().color = new Color(0.02f, 0.1f, 0.14f, 0.12f);
            tray.AddComponent<Button>().onClick.AddListener(CloseTray);
            // Slot in right below an open dialog so the dialog stays on top.
            if (dialogSurface != null) tray.transform.SetSiblingIndex(dialogSurface.transform.GetSiblingIndex());
            var rail = Rect("Panel", tray.transform, 0, 0, TrayWidth, 0);
            rail.anchorMin = new Vector2(1f, 0f); rail.anchorMax = Vector2.one; rail.pivot = new Vector2(1f, 0.5f);
            rail.sizeDelta = new Vector2(TrayWidth, 0); rail.anchoredPosition = Vector2.zero;
            var railImage = rail.gameObject.AddComponent<Image>(); railImage.color = MenuArt.Surface; railImage.raycastTarget = true;
            // A soft drop on the leading edge — so the tray reads as raised above the stage, not
            // as a sheet laid over it.
            var edge = rail.gameObject.AddComponent<Shadow>(); edge.effectColor = new Color(0.02f, 0.1f, 0.14f, 0.22f); edge.effectDistance = new Vector2(-10, 0);
            var hairline = Rect("", rail, 0, 0, 1f, 0); hairline.anchorMin = Vector2.zero; hairline.anchorMax = new Vector2(0, 1); hairline.sizeDelta = new Vector2(1f, 0);
            hairline.gameObject.AddComponent<Image>().color = MenuArt.Line;
            Label(rail, "Networked Room", 28, 28, 220, WardrobeTabHeight, 30, MenuArt.Text, true).raycastTarget = false;
            int onlineCount = party.OnlineCount;
            Dot(rail, 250, 50, onlineCount > 0 ? OnlineDot : OfflineDot);
            Label(rail, onlineCount.ToString() + " online", 264, 28, 110, WardrobeTabHeight, 16, MenuArt.Muted).raycastTarget = false;
            var closer = Button(Rect("Close", rail, TrayWidth - 70, 28, WardrobeTabHeight, WardrobeTabHeight), "+", PeekMorePlayers, 26);
            Register(closer, MorePlayersKey);
            Rule(rail, 88, -1f);
            // The list between the header and the footer scrolls.
            trayViewport = Rect("CourtyardTrayViewport", rail, 0, 89, TrayWidth, 10); trayViewport.anchorMin = new Vector2(0, 0); trayViewport.anchorMax = new Vector2(1, 1);
            trayViewport.offsetMin = new Vector2(0, 64f); trayViewport.offsetMax = new Vector2(0, -89);
            trayViewport.gameObject.AddComponent<RectMask2D>();
            trayViewport.gameObject.AddComponent<Image>().color = Color.clear;
            var scroll = trayViewport.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.inertia = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 36f;
            trayContent = Rect("CourtyardTrayContent", trayViewport, 0, 0, TrayWidth, 10);
            scroll.content = trayContent; scroll.viewport = trayViewport;
            float y = 8f;
            if (TutorialGate.SocialAllowed(world))
            {
                // A real party invite — shown whether or not you already rest in a party, because
                // accepting one replaces that party outright.
                if (party.PendingInvite != null)
                {
                    var card = Rect("CourtyardPartyInvite", trayContent, CollectionGap, y, 420, 128); MenuArt.Panel(card, MenuArt.Inset, false).raycastTarget = false;
                    Label(card, party.PendingInvite.from + " invites you to a musical free-for-all", 18, WatchResultSeconds, 392, 28, 19, MenuArt.Text, true).raycastTarget = false;
                    Label(card, PartyService.MatchInvitesWaitForRoom ? "Accept to fetch this invite once you are back at the courtyard door." : HasSession ? "Accepting replaces your current party with theirs" : "You are not in a party yet", 18, ChipHeight, 392, 22, 15, MenuArt.Muted).raycastTarget = false;
                    var accept = Button(Rect("Accept", card, 14, 72, CollectionCardHeight, WardrobeTabHeight), PartyService.MatchInvitesWaitForRoom ? "MatchmakingStatus" : "Accept", () => party.AcceptInvite(), 18);
                    Register(accept, "invite:accept");
                    var decline = Button(Rect("Decline", card, 214, 72, CollectionCardHeight, WardrobeTabHeight), "Decline", () => party.DeclineInvite(), 18);
                    Register(decline, "invite:decline");
                    y += 140;
                }

                // An accepted invite, shown until dismissed.
                if (party.AcceptedInviteAfterMatch != null)
                {
                    y = Person("party:accepted-invite", party.AcceptedInviteAfterMatch.from, "now you're in their party", OnlineDot, false,
                        ("Withdraw", () => party.DismissAcceptedInviteAfterMatch()), null, y);
                    y = Divider(y);
                }

                // An active search shows its status at the top of the tray.
                if (party.MatchmakingActive)
                {
                    y = Heading("MatchmakingStatus", party.SearchTitle, party.Searching ? SearchClock(party.SearchSeconds) : "", y, false);
                    if (party.CanCancelMatchmaking) y = Action("MatchmakingCancel", "Cancel matchmaking", () => party.CancelMatchmaking(), y);
                    y = Divider(y);
                }

                var partyMark = party.InParty ? party.Members.Count + "/12" : "D";
                y = Heading("Card", "MatchSetup", partyMark, y, true);
                if (!trayCollapsed.Contains("Card"))
                {
                    if (party.InParty)
                    {
                        y = Action("party:chat", "Party chat" + (party.ChatUnread > 0 ? "   " + party.ChatUnread + " new" : ""), OpenPartyChat, y);
                    }
                    if (party.InParty)
                    {
                        foreach (var m in party.Members)
                        {
                            bool me = m.id == PlayFabAccount.Instance.PlayerId, ld = party.Leader == m;
                            var state = party.StateOf(m);
                            var key = "circle:" + m.id;
                            var name = m.name + (me ? " (you)" : "");
                            var tell = party.LabelOf(m);
                            var dot = state == PartyMemberState.Away ? BusyDot
                                : state == PartyMemberState.Together ? OnlineDot : OfflineDot;
                            (string, Action)? befriend = me || party.Friends.Exists(f => f.id == m.id) ? null : ("start friendship", () => party.AddFriend(m.id));
                            y = Person(key, name, tell, dot, ld, befriend, null, y);
                        }
                    }

                    if (!party.InParty || (party.IsLeader && party.Members.Count < 12))
                    {
                        y = Slot(party.Friends.Count == 0 ? "Add people to fill your party" : "Bring a friend along?", y);
                    }

                    if (party.InParty && party.IsLeader)
                    {
                        var setup = new List<(string, string, Action, bool)>();
                        if (!party.MatchmakingActive && !MatchRunning)
                            setup.Add(("MatchSetup", "Pick a gametype", () =>
                            {
                                CloseTray();
                                sound?.MenuSelect();
                                Enter(MenuPage.PartyRules);
                            }, true));
                        y = Buttons(setup, y);
                    }
                    if (party.Away)
                        y = Action("party:back", "I'm back", () => party.SetAway(false), y);
                    if (party.InParty)
                        y = Action("party:leave", "Leave party", () => party.LeaveParty(), y);
                }

                y = Divider(y);

                if (party.JoinRequests.Count > 0 || party.JoinRequested != null)
                {
                    // Requests to join your party, and our own outgoing one.
                    y = Heading("PartyRequests", "Requests", "", y, true);
                    if (!trayCollapsed.Contains("PartyRequests"))
                    {
                        foreach (var pending in party.JoinRequests)
                        {
                            y = Person("party:request:" + pending.id, pending.name, pending.status == "approved" ? "Approved — joining your party" : "Party-join request", OnlineDot, false,
                                ("Approve", () => party.DecidePartyJoinRequest(pending, true)), null, y);
                        }
                        // Our own request to join someone else's party.
                        if (party.AcceptedInviteAfterMatch == null && (party.JoinRequested is PartyService.PartyJoinOutgoing outgoing))
                        {
                            string outgoingTell = outgoing.status switch
                            {
                                "pending" => "Waiting for their answer",
                                "approved" => party.ApprovedPartyJoinInProgress || party.ApprovedPartyJoinWillAutoJoin ? "Connecting to their party" : "Reach them to get in",
                                "joined" => "You're in",
                                "In their party" => "In their party",
                                _ => "Couldn't get in. Close their lobby or ask them to invite you."
                            };
                            (string, Action)? retry = party.ApprovedPartyJoinNeedsRetry ? ("Retry", () => party.RetryApprovedPartyJoin()) : null;
                            y = Person("party:Requests", outgoing.friendName, outgoingTell, OfflineDot, false, retry,
                                (outgoing.status == "approved" || outgoing.status == "pending" ? "Withdraw" : "Clear",
                                    () => party.WithdrawPartyJoinRequest()), y);
                        }
                    }

                    y = Divider(y);
                }
            }
            else
            {
                y = Note("Finish the tutorial to unlock friends and parties.", y);
            }

            var friends = new List<PartyService.Friend>();
            foreach (var f in party.Friends) if (!party.IsConfirmed(f.id) && !party.IsMember(f.id)) friends.Add(f);
            friends.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            // Friend requests both ways; the section is skipped while it is empty.
            if (party.Requests.Count > 0 || friends.Count > 0)
            {
                y = Heading("Requests", "Requests", (party.Requests.Count + friends.Count).ToString(), y, true);
                if (!trayCollapsed.Contains("Requests"))
                {
                    foreach (var r in party.Requests)
                        y = Person("person:request:" + r.id, r.name, "Wants to be friends", OfflineDot, false, ("Accept", () => StartCoroutine(party.ResolveRequest(r.id, true))), ("consider.ignore", () => StartCoroutine(party.ResolveRequest(r.id, false))), y);
                    foreach (var f in friends)
                        y = Person("person:pending:" + f.id, f.name, "Friendship request sent", OfflineDot, false, null, ("Withdraw", () => party.RemoveFriend(f)), y);
                }

                y = Divider(y);

            }
            // Built before its header, whose count the fold hides when it's empty.
            var recents = new List<RecentPlayers.Entry>();
            foreach (var it in RecentPlayers.Read(PlayFabAccount.Instance.PlayerId))
                // Skip anyone already a friend, asking to be one, or in the party.
                if (!party.Friends.Exists(x => x.id == it.id) && !party.Requests.Exists(x => x.id == it.id)
                    && !party.IsMember(it.id))
                    recents.Add(it);
            if (recents.Count > 0)
            {
                y = Heading("Collection", "Recents", recents.Count.ToString(), y, true);
                if (!trayCollapsed.Contains("Collection"))
                {
                    foreach (var it in recents)
                    {
                        y = Person("player:recent:" + it.id, it.name,
                            "Played together", OfflineDot, false,
                            ("start friendship", () =>
                            {
                                var p = party;
                                if (p == null) return;
                                p.AddFriend(it.id);
                                if (p.InParty && p.IsLeader) p.InviteFriend(it.id);
                            }), null, y);
                    }
                }

                y = Divider(y);
            }
            // Friends filing themselves under Online or Offline — each presence bucket folds
            // independently, so a long online list stops burying the offline one.
            var onlineF = new List<PartyService.Friend>(); var offlineF = new List<PartyService.Friend>();
            foreach (var f in party.Friends)
            {
                if (party.IsMember(f.id) || !party.IsConfirmed(f.id)) continue;
                (party.IsOnline(f.id) ? onlineF : offlineF).Add(f);
            }
            onlineF.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            offlineF.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

            y = Heading("Online", "Friends", onlineF.Count.ToString(), y, true);
            if (!trayCollapsed.Contains("Online"))
            {
                if (onlineF.Count == 0)
                    y = Note(party.FriendsLoaded ? (party.Friends.Count == 0 ? "No friends yet." : "No one is online right now.") : "Checking who's here...", y);
                foreach (var f in onlineF)
                {
                    var busy = party.StatusOf(f);
                    var invited = party.IsInvited(f.id);
                    var bl = busy.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0 && !busy.StartsWith("Not online");
                    y = Person("person:online:" + f.id, f.name, invited ? ("Invite sent · " + busy) : busy, bl ? BusyDot : OnlineDot, false, ("Invite", () => party.Invite(f)), null, y);
                }
            }

            y = Divider(y);

            y = Heading("Offline", "Not online", offlineF.Count.ToString(), y, true);
            if (!trayCollapsed.Contains("Offline"))
            {
                foreach (var f in offlineF)
#if LEFT_OUT_UNKNOWN // PartyService has no direct messages: Message stands nowhere
                    y = Person("person:online:" + f.id, f.name, "Not online", OfflineDot, false, null, ("message", () => party.Message(f.id)), y);
#else
                    y = Person("person:online:" + f.id, f.name, "Not online", OfflineDot, false, null, null, y);
#endif
            }

            trayContent.sizeDelta = new Vector2(TrayWidth, y + CollectionGap);
            // Footer prompt strip pinned to the rail's bottom.
            Rule(rail, -1, 63f);
            var footer = Label(rail, "parties.tray.footer", 28, 0, 396, WardrobeTabHeight, 16, MenuArt.Muted);
            var footerRect = footer.rectTransform;
            footerRect.anchorMin = footerRect.anchorMax = new Vector2(0, 0); footerRect.pivot = new Vector2(0, 0); footerRect.anchoredPosition = new Vector2(28, 10);
            footer.gameObject.AddComponent<MenuPromptStrip>();
            // Return focus to the remembered control if it is still there and usable…
            Button primed = null;
            foreach (var kv in trayKeys) if (kv.Value == trayFocusKey && kv.Key.IsInteractable()) primed = kv.Key;
            // …else the pending invite's Accept, then the first usable friend row, then the
            // first section header.
            if (primed == null) foreach (var kv in trayKeys) if (kv.Value == "invite:accept") primed = kv.Key;
            if (primed == null) foreach (var kv in trayKeys) if (primed == null && kv.Value.StartsWith("person:online:") && kv.Key.IsInteractable()) primed = kv.Key;
            if (primed == null) foreach (var kv in trayKeys) if (primed == null && kv.Value.StartsWith(FoldControlPrefix)) primed = kv.Key;
            if (primed != null) trayFocus.Focus(primed); else trayFocus.First();
            Canvas.ForceUpdateCanvases();
            // A plain refresh keeps the scroll position; otherwise the focused control is
            // brought into view.
            if (rebuild && !revealFocus)
            {
                trayContent.anchoredPosition = new Vector2(0, Mathf.Clamp(keepY, 0, Mathf.Max(0, trayContent.rect.height - trayViewport.rect.height)));
            }
            else KeepTrayFocusVisible();
        }

        void Register(Button b, string key) { trayFocus.Add(b); trayKeys[b] = key; }

        // A small presence dot.
        void Dot(RectTransform parent, float x, float cy, Color color, bool hollow = false)
        {
            MenuArt.Panel(Rect("Dot", parent, x, cy - 5, 10, 10), color, false).raycastTarget = false;
        }

        void Rule(RectTransform parent, float y, float bottom = -1f) { var r = Rect("Rule", parent, 28, Mathf.Max(0, y), TrayWidth - 56, 1); if (bottom >= 0) { r.anchorMin = r.anchorMax = new Vector2(0, 0); r.pivot = new Vector2(0, 0); r.anchoredPosition = new Vector2(28, bottom); } var i = r.gameObject.AddComponent<Image>(); i.color = MenuArt.Line; i.raycastTarget = false; }
        float Divider(float y) { Rule(trayContent, y + 6, -1); return y + 14; }
        float Heading(string id, string title, string count, float y, bool folds)
        {
            var head = Rect(title + " heading", trayContent, CollectionGap, y, 420, ChipHeight);
            // A collapsible section header: title + count down the left, and a chevron that
            // turns while the section is open. Tapping anywhere on the header toggles it.
            var toggle = head.gameObject.AddComponent<Button>(); var hBg = MenuArt.Panel(head, Color.clear, false); toggle.targetGraphic = hBg;
            // Only folding sections toggle on tap.
            if (folds) toggle.onClick.AddListener(() => ToggleTraySection(id));
            bool collapsed = trayCollapsed.Contains(id);
            if (folds)
            {
                var chevron = Label(head, "v", WatchResultSeconds, 0, WardrobeRefreshAfterSeconds, ChipHeight, 22, MenuArt.Muted, true, TextAnchor.MiddleCenter);
                chevron.raycastTarget = false;
                // Rotated while the section is open.
                if (!collapsed) { chevron.rectTransform.pivot = new Vector2(0.5f, 0.5f); chevron.rectTransform.anchoredPosition += new Vector2(10, -20); chevron.transform.localRotation = Quaternion.Euler(0, 0, -90f); }
            }
            var t = Label(head, title, folds ? 38 : 12, 0, 240, ChipHeight, 18, MenuArt.Text, true);
            t.raycastTarget = false;
            var c = Label(head, count, folds ? 38 + t.preferredWidth + 10 : WatchResultSeconds + t.preferredWidth + 10, 0, 140, ChipHeight, 17, MenuArt.Muted);
            c.raycastTarget = false;
            if (folds)
                Register(toggle, FoldControlPrefix + id);
            else
                Destroy(toggle);
            return y + 42;
        }
        float Note(string text, float y) { var n = Label(trayContent, text, 32, y, 388, ChipHeight, 16, MenuArt.Muted); n.raycastTarget = false; return y + 42; }
        // An empty member slot inviting more people.
        float Slot(string text, float y)
        {
            var slot = Rect("CourtyardPartySlot", trayContent, CollectionGap, y + 4, 420, WardrobeTabHeight);
            MenuArt.Panel(slot, new Color(MenuArt.Line.r, MenuArt.Line.g, MenuArt.Line.b, 0.25f), false).raycastTarget = false;
            Label(slot, "+", 14, 0, 24, WardrobeTabHeight, 22, MenuArt.Muted, true, TextAnchor.MiddleCenter).raycastTarget = false;
            Label(slot, text, WatchResultSeconds + 34, 0, 352, WardrobeTabHeight, 16, MenuArt.Muted).raycastTarget = false;
            return y + 52;
        }
        float Action(string key, string title, Action act, float y) { var b = Button(Rect(title, trayContent, CollectionGap, y, 420, WardrobeTabHeight), title, act, 17); var label = b.GetComponentInChildren<Text>(); label.alignment = TextAnchor.MiddleLeft; label.rectTransform.anchoredPosition += new Vector2(WardrobeRefreshAfterSeconds, 0); Register(b, key); return y + 48; }

        // A row of equal buttons across the full width; primary ones are tinted.
        float Buttons(List<(string key, string title, Action act, bool primary)> list, float y)
        {
            if (list.Count == 0) return y;
            float bw = (420 - 10 * (list.Count - 1)) / (float)list.Count;
            float x = CollectionGap;
            foreach (var item in list)
            {
                var b = Button(Rect(item.title, trayContent, x, y + 4, bw, WardrobeTabHeight), item.title, item.act, 17);
                if (item.primary) { b.image.color = MenuArt.Primary; b.GetComponentInChildren<Text>().color = MenuArt.Surface; }
                trayFocus.Add(b); trayKeys[b] = item.key; x += bw + 10;
            }
            return y + TrayRow;
        }
    }
}
