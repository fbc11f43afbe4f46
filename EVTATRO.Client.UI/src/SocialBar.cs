/*
 * Shows like, email, friend and block buttons for one account, drawn from the social state the
 * server returns. The constructor starts LoadAsync without awaiting it, and each successful load
 * rebuilds every child through Render. Each button that changes state goes through Act, which
 * sends one request at a time, reports the outcome with a toast and a sound, then reloads. The
 * buttons therefore change only after a reload.
 */
using System;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Like / friend / block for one player, meant to sit under a readable name.
    /// Reads its own state rather than asking the caller to fetch it.
    /// Buttons reflect what the server said, never an optimistic guess.
    /// </summary>
    internal sealed class SocialBar : VisualElement
    {
        readonly GameApi _game;
        readonly string _id;
        readonly string _name;
        readonly Action<string, string> _compose;
        readonly Action<string> _toast;

        ProfileSocialDto _state;
        bool _busy;

        public SocialBar(GameApi game, string accountId, string name,
                         Action<string, string> compose, Action<string> toast)
        {
            _game = game;
            _id = accountId;
            _name = name;
            _compose = compose;
            _toast = toast;
            AddToClassList("sb-bar");
            _ = LoadAsync();
        }

        /// <summary>
        /// When the fetch fails, the old state and buttons stay on screen. When it succeeds, Render
        /// replaces them all.
        /// </summary>
        async Awaitable LoadAsync()
        {
            var res = await _game.GetProfileSocialAsync(_id);
            if (!res.Ok) return;
            _state = res.Data;
            Render();
        }

        /// <summary>
        /// While _busy is set, presses are dropped until the request and its reload finish, so a
        /// double tap sends only one request. The finally clears the flag even if the call throws.
        /// </summary>
        async Awaitable Act(Func<Awaitable<ApiResult<SocialResultDto>>> call)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var r = await call();
                if (!r.Ok)
                {
                    _toast?.Invoke(string.IsNullOrEmpty(r.ErrorMessage) ? "That did not work." : r.ErrorMessage);
                    AudioManager.Play(Sfx.UiError, 0.7f);
                }
                else
                {
                    AudioManager.Play(Sfx.UiClick, 0.7f);
                    if (!string.IsNullOrEmpty(r.Data?.message)) _toast?.Invoke(r.Data.message);
                }
                // The reload runs after failures as well as successes, so the buttons always show
                // what the server now reports.
                await LoadAsync();
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Before the first successful load _state is null, so the bar stays empty.
        /// </summary>
        void Render()
        {
            Clear();
            var s = _state;
            if (s == null) return;

            // On the viewer's own profile only the like count is shown.
            if (s.self)
            {
                Add(TeamUi.Text("PROFILE LIKES  " + s.likes, "sb-likes"));
                return;
            }

            var likeBtn = TeamUi.Btn((s.liked ? "LIKED" : "LIKE") + "  " + s.likes,
                () => Act(() => _game.SocialActionAsync("like", _id)), "btn-ghost", "btn-sm", "sb-btn");
            // The like button turns off once liked; this bar offers no way to unlike. A block in
            // either direction also turns it off.
            likeBtn.SetEnabled(!s.liked && !s.blocked && !s.blockedMe);
            likeBtn.EnableInClassList("sb-on", s.liked);
            Add(likeBtn);

            // Email is always available on a profile (the person may not be online yet), unless one of us
            // has put a block in.
            var emailBtn = TeamUi.Btn("SEND EMAIL", () => _compose?.Invoke(_id, _name),
                "btn-ghost", "btn-sm", "sb-btn");
            emailBtn.SetEnabled(!s.blocked && !s.blockedMe);
            Add(emailBtn);

            // One button, three states, always naming what it will do.
            string label; bool enabled = true;
            string action = "request";
            // A null or unknown status falls to ADD FRIEND with "request". "request_sent" keeps
            // "request" but disables the button.
            switch (s.friendStatus)
            {
                case "friends":           label = "UNFRIEND"; action = "remove"; break;
                case "request_sent":      label = "REQUEST SENT"; enabled = false; break;
                case "request_received":  label = "ACCEPT FRIEND"; action = "accept"; break;
                default:                  label = "ADD FRIEND"; break;
            }
            var friendBtn = TeamUi.Btn(label, () => Act(() => _game.FriendActionAsync(_id, action)),
                "btn-ghost", "btn-sm", "sb-btn");
            friendBtn.SetEnabled(enabled && !s.blocked && !s.blockedMe);
            Add(friendBtn);

            // Blocking is deliberately plain: one press.
            var blockBtn = TeamUi.Btn(s.blocked ? "UNBLOCK" : "BLOCK",
                () => Act(() => _game.SocialActionAsync(s.blocked ? "unblock" : "block", _id)),
                "btn-ghost", "btn-sm", "sb-btn", "sb-danger");
            // The block button is never disabled, even when the other player has blocked the
            // viewer. Its action comes from the state captured at this render.
            Add(blockBtn);

            if (s.blockedMe)
                Add(TeamUi.Text("This player has blocked you.", "hint", "sb-note"));
        }
    }
}
