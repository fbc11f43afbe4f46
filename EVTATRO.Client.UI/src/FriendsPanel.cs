/*
 * Builds a two-pane friends screen: a left list of incoming requests, friends, sent requests and
 * blocked accounts, and a right pane with a chat for the selected friend. RefreshAsync fetches the
 * friend data and RenderList rebuilds the list only when a signature string differs from the last
 * one drawn. Selecting a friend shows the chat and loads it through LoadChatAsync, which
 * PollChatAsync also calls for live updates. Friend actions and unblocking are sent to the server,
 * then clear the signature and refresh. The events let the host show toasts, open profiles and
 * update unread badges.
 */
using System;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Social hub as a friends-chat surface: a friend list on the left and a LIVE per-friend chat on the right (polled while open). Day-end deletion removes the history.</summary>
    internal sealed class FriendsPanel : VisualElement
    {
        readonly GameApi _game;
        readonly string _me;
        readonly VisualElement _listHost;
        readonly VisualElement _chatCard;
        readonly Label _chatTitle;
        readonly Label _chatSub;
        readonly ChatView _chat;
        readonly Label _noChat;
        readonly Button _profileBtn;
        /// <summary>
        /// Last successful fetch; null until the first one, and reset to null when an opened chat
        /// still showed unread messages.
        /// </summary>
        FriendsDto _data;
        /// <summary>
        /// Account id of the open chat, or null when none is selected; _selName is shown as the
        /// author name on the friend's messages.
        /// </summary>
        string _sel;
        string _selName;
        /// <summary>
        /// True only while ActAsync waits on the server; RefreshAsync returns early during that
        /// time.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Signature of the list as last drawn. A real signature always contains "|" separators, so
        /// setting this to empty forces the next RenderList to rebuild.
        /// </summary>
        string _listSig = "";

        public event Action<string> ToastRequested;
        public event Action<string, string> ComposeRequested;
        public event Action<string> ProfileRequested; // friend's account id
        public event Action Changed; // lets the host re-pull unread badges

        public FriendsPanel(GameApi game, string meId)
        {
            _game = game;
            _me = meId;
            AddToClassList("inb-body");
            AddToClassList("fr-root");

            // left: friend list
            var left = TeamUi.Div("card", "fr-left");
            left.Add(TeamUi.Text("FRIENDS", "card-label"));
            var scroll = TeamUi.Scroll("fr-scroll");
            _listHost = TeamUi.Div();
            scroll.Add(_listHost);
            left.Add(scroll);
            Add(left);

            // right: live chat with the selected friend
            _chatCard = TeamUi.Div("card", "fr-chat");
            var head = TeamUi.Div("fr-chat-head");
            _chatTitle = TeamUi.Text("LIVE CHAT", "card-label");
            _chatSub = TeamUi.Text("", "hint", "fr-chat-sub");
            head.Add(_chatTitle);
            head.Add(_chatSub);
            // The click checks _sel because ActAsync can clear the selection.
            _profileBtn = TeamUi.Btn("VIEW PROFILE", () => { if (_sel != null) ProfileRequested?.Invoke(_sel); }, "btn-ghost", "btn-sm", "fr-profile");
            _profileBtn.style.display = DisplayStyle.None;
            head.Add(_profileBtn);
            _chatCard.Add(head);
            _noChat = TeamUi.Text("Pick a friend on the left to chat live. Messages are deleted every day at day end.", "hint", "fr-nochat");
            _chatCard.Add(_noChat);
            _chat = new ChatView(false, meId, "Write to your friend...");
            _chat.style.display = DisplayStyle.None;
            // The reply id from the chat view is ignored, and the send task is not awaited.
            _chat.SendRequested += (text, replyId) => SendAsync(text);
            _chatCard.Add(_chat);
            Add(_chatCard);
        }

        public bool HasSelection => _sel != null;

        /// <summary>Pulls friends + incoming/outgoing + blocked; re-renders only when the set changed.</summary>
        public async Awaitable RefreshAsync()
        {
            if (_busy) return;
            var res = await _game.GetFriendsAsync();
            // On failure the previous data and list stay on screen.
            if (!res.Ok) return;
            _data = res.Data;
            RenderList();
            if (_sel != null) await LoadChatAsync();
        }

        /// <summary>
        /// Joins each friend id with its unread count, then the incoming, outgoing and blocked ids,
        /// then the selection, separated by "|". For example, friends a with 2 unread and b with 0,
        /// no other entries and b selected gives "a2,b0||||b". Any change in unread counts,
        /// membership or selection changes the string.
        /// </summary>
        string Sig(FriendsDto d)
            => string.Join(",", d.friends.Select(f => f.accountId + f.unread)) + "|" + string.Join(",", d.incoming.Select(f => f.accountId)) + "|" +
               string.Join(",", d.outgoing.Select(f => f.accountId)) + "|" + string.Join(",", d.blocked.Select(f => f.accountId)) + "|" + _sel;

        void RenderList()
        {
            if (_data == null) return;
            var sig = Sig(_data);
            // Skipping an unchanged list keeps the existing elements and their state.
            if (sig == _listSig) return;
            _listSig = sig;
            _listHost.Clear();

            if (_data.incoming.Length > 0)
            {
                _listHost.Add(TeamUi.Text("REQUESTS", "fr-section"));
                foreach (var f in _data.incoming)
                {
                    var row = TeamUi.Div("fr-row");
                    // Copied to a local variable so each row's callbacks capture their own id.
                    var id = f.accountId;
                    var nm = TeamUi.LinkLabel(f.name, () => ProfileRequested?.Invoke(id));
                    nm.AddToClassList("fr-name");
                    row.Add(nm);
                    row.Add(TeamUi.Btn("ACCEPT", () => ActAsync(id, "accept"), "btn-primary", "btn-sm", "fr-mini"));
                    row.Add(TeamUi.Btn("DECLINE", () => ActAsync(id, "remove"), "btn-ghost", "btn-sm", "fr-mini"));
                    _listHost.Add(row);
                }
            }

            _listHost.Add(TeamUi.Text("FRIENDS  " + _data.friends.Length, "fr-section"));
            if (_data.friends.Length == 0)
                _listHost.Add(TeamUi.Text("No friends yet. Open a player profile and press ADD FRIEND.", "hint", "fr-hint"));
            foreach (var f in _data.friends)
            {
                var id = f.accountId; var nm = f.name;
                var row = TeamUi.Div("fr-row", "fr-row-click");
                row.EnableInClassList("fr-row-on", id == _sel);
                row.Add(TeamUi.Text(SocialUi.Initial(f.name), "fr-avatar"));
                var col = TeamUi.Div("fr-col");
                var nameLink = TeamUi.LinkLabel(f.name, () => ProfileRequested?.Invoke(id));
                nameLink.AddToClassList("fr-name");
                // Stops the click before it reaches the row, so clicking the name only opens the
                // profile and does not also select the chat.
                nameLink.RegisterCallback<ClickEvent>(ce => ce.StopPropagation());
                col.Add(nameLink);
                // For example, position "ST", overall 80 and team "Reds" give "ST  |  OVR 80  |
                // Reds". An empty position drops the OVR part as well.
                var sub = (string.IsNullOrEmpty(f.position) ? "" : f.position + "  |  OVR " + f.overall) + (string.IsNullOrEmpty(f.teamName) ? "" : "  |  " + f.teamName);
                col.Add(TeamUi.Text(sub, "fr-sub"));
                row.Add(col);
                // Counts above 9 are shown as "9+".
                if (f.unread > 0) row.Add(TeamUi.Text(f.unread > 9 ? "9+" : f.unread.ToString(), "nav-badge", "fr-badge"));
                row.RegisterCallback<ClickEvent>(ce => Select(id, nm));
                _listHost.Add(row);
            }
            if (_data.outgoing.Length > 0)
            {
                _listHost.Add(TeamUi.Text("SENT REQUESTS", "fr-section"));
                foreach (var f in _data.outgoing)
                {
                    var row = TeamUi.Div("fr-row");
                    var id = f.accountId;
                    row.Add(TeamUi.Text(f.name, "fr-name"));
                    row.Add(TeamUi.Btn("CANCEL", () => ActAsync(id, "remove"), "btn-ghost", "btn-sm", "fr-mini"));
                    _listHost.Add(row);
                }
            }
            if (_data.blocked.Length > 0)
            {
                _listHost.Add(TeamUi.Text("BLOCKED", "fr-section"));
                foreach (var f in _data.blocked)
                {
                    var row = TeamUi.Div("fr-row");
                    var id = f.accountId;
                    row.Add(TeamUi.Text(f.name, "fr-name"));
                    row.Add(TeamUi.Btn("UNBLOCK", () => UnblockAsync(id), "btn-ghost", "btn-sm", "fr-mini"));
                    _listHost.Add(row);
                }
            }
        }

        void Select(string id, string name)
        {
            AudioManager.Play(Sfx.UiClick, 0.7f);
            // Clearing the signature forces the rebuild that moves the fr-row-on highlight to this
            // row.
            _sel = id; _selName = name; _listSig = "";
            RenderList();
            _chatTitle.text = "CHAT WITH " + name.ToUpperInvariant();
            _chatSub.text = "Live. Messages are deleted every day at day end.";
            _noChat.style.display = DisplayStyle.None;
            _chat.style.display = DisplayStyle.Flex;
            _profileBtn.style.display = DisplayStyle.Flex;
            // The old conversation is cleared first. The load is not awaited, so focus is set
            // before the messages arrive.
            _chat.Clear();
            LoadChatAsync();
            _chat.Focus();
        }

        public void SelectFriend(string id, string name) => Select(id, name);

        async Awaitable LoadChatAsync()
        {
            // Captured before the await. If another friend is selected in the meantime, the result
            // is discarded at the next check.
            var id = _sel;
            var res = await _game.GetFriendChatAsync(id);
            if (!res.Ok || id != _sel) return;
            // Messages not sent by this account are labelled with the selected friend's name.
            foreach (var m in res.Data.messages) if (m.accountId != _me) m.name = _selName;
            _chat.Set(res.Data.messages);
            // If the list still shows unread messages for this friend, the list is fetched again
            // and the host is told to update its badges. That refresh loads this chat once more,
            // which repeats this step only while fetched data still reports unread messages.
            if (_data != null && _data.friends.Any(f => f.accountId == id && f.unread > 0)) { _data = null; RefreshAsync(); Changed?.Invoke(); }
        }

        /// <summary>Cheap live refresh while a chat is open: only the chat pane updates.</summary>
        public async Awaitable PollChatAsync()
        {
            // Updates only the chat pane; the list changes only through RefreshAsync.
            if (_sel != null) await LoadChatAsync();
        }

        async Awaitable SendAsync(string text)
        {
            // The recipient is fixed before the await, so switching friends mid-send does not
            // redirect the message.
            var to = _sel;
            if (to == null) return;
            var res = await _game.SendFriendChatAsync(to, text);
            // The chat is reloaded even after a failed send.
            if (!res.Ok) { ToastRequested?.Invoke(res.ErrorMessage); AudioManager.Play(Sfx.UiError, 0.7f); }
            await LoadChatAsync();
        }

        async Awaitable ActAsync(string id, string action)
        {
            if (_busy) return;
            _busy = true;
            var res = await _game.FriendActionAsync(id, action);
            if (!res.Ok) ToastRequested?.Invoke(res.ErrorMessage);
            else AudioManager.Play(Sfx.UiLevelUp, 0.7f);
            // Removing the friend who is currently open returns the right pane to its empty state.
            if (_sel == id && action == "remove")
            {
                _sel = null;
                _chat.style.display = DisplayStyle.None;
                _noChat.style.display = DisplayStyle.Flex;
                _profileBtn.style.display = DisplayStyle.None;
                _chatTitle.text = "LIVE CHAT";
                _chatSub.text = "";
            }
            // Cleared before the refresh, because RefreshAsync returns immediately while _busy is
            // set.
            _busy = false;
            _listSig = "";
            await RefreshAsync();
            Changed?.Invoke();
        }

        async Awaitable UnblockAsync(string id)
        {
            // Unlike FriendActionAsync, this call takes the action name first and the id second.
            var res = await _game.SocialActionAsync("unblock", id);
            if (!res.Ok) ToastRequested?.Invoke(res.ErrorMessage);
            // Forces a list rebuild after the server call, whether or not it succeeded.
            _listSig = "";
            await RefreshAsync();
        }
    }
}
