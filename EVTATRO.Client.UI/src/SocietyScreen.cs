/*
 * Renders a forum browser inside a host element, fetching every category, thread and post list
 * from GameApi and rebuilding one shared body element for whichever level is shown. Navigation
 * runs home, then category, then thread, with a separate new-thread form reached from a category.
 * Each level's loader records the current view and clears and redraws the body, so the state
 * fields are what let SetVisible redraw the same place. The fields also carry the open category,
 * page, search text, thread id and reply target between levels. A shared request counter makes
 * sure only the most recently started load may draw, so quick clicks cannot leave an older
 * response on screen.
 */
using System;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    // "SOCIETY" - the in-game forum.
    //
    // Everything here comes from the server: the category list, the threads with
    // their pinned/locked flags and post counts, and the posts with their staff
    // badge. The client is only a view over that.
    //
    // Three levels of it, all inside one body:
    //   home      - the categories, with their thread and post counts;
    //   category  - a category's threads, its own search box, and paging;
    //   thread    - a thread's posts with Like / Reply, and a reply composer.
    public sealed class SocietyScreen
    {
        private readonly VisualElement _root;
        private readonly GameApi _game;

        private readonly VisualElement _body;
        private readonly Label _sub;

        /// <summary>
        /// Records which level is on screen so Reload can redraw it; every loader sets this before
        /// its request, not after.
        /// </summary>
        private View _view = View.Home;
        /// <summary>
        /// Id and display title of the open category, set by OpenCategory and reused by the
        /// category, new-thread and thread bars.
        /// </summary>
        private string _category = "";
        private string _categoryTitle = "";
        /// <summary>
        /// Zero-based page index of the category's thread list; reset to 0 on opening a category or
        /// running a new search.
        /// </summary>
        private int _page;
        private string _search = "";

        /// <summary>
        /// Thread shown by LoadThreadAsync; set from a clicked thread card or the id returned after
        /// creating a thread.
        /// </summary>
        private long _threadId;
        /// <summary>
        /// Id of the post the composer is replying to, 0 for a plain reply; _replyName is only
        /// shown while this is above 0.
        /// </summary>
        private long _replyTo;
        private string _replyName = "";

        /// <summary>
        /// Request counter. Each loader takes ++_req and drops its response if the counter has
        /// moved on. For example, opening a category takes 5, clicking "&lt; FORUM" takes 6, and
        /// when the category reply arrives 5 != 6 so it is discarded.
        /// </summary>
        private int _req;
        private bool _visible;

        public event Action<string> ToastRequested;
        // raised with the author id when a post's author name is clicked
        public event Action<string> PlayerRequested;

        public SocietyScreen(VisualElement host, GameApi game)
        {
            _root = host;
            _game = game;

            // The host's existing children are removed so the screen owns the whole host.
            host.Clear();
            var wrap = TeamUi.Div("soc-root");

            var header = TeamUi.Div("trn-header");
            var titles = TeamUi.Div();
            titles.Add(TeamUi.Text("COMMUNITY", "kicker"));
            titles.Add(TeamUi.Text("SOCIETY", "dash-title"));
            // Placeholder subtitle, replaced with the season number once the home data arrives.
            _sub = TeamUi.Text("The forum of the Real Football Society. Threads are renewed every season.", "dash-sub");
            titles.Add(_sub);
            header.Add(titles);
            wrap.Add(header);

            _body = TeamUi.Div("soc-body");
            wrap.Add(_body);

            host.Add(wrap);
            // Fire-and-forget first load; the Awaitable is discarded, so the constructor returns
            // before the categories are drawn.
            _ = ShowHomeAsync();
        }

        public void SetVisible(bool v)
        {
            _visible = v;
            // Becoming visible refetches the current level so counts and posts are current; hiding
            // fetches nothing.
            if (v) _ = Reload();
        }

        private Awaitable Reload()
        {
            switch (_view)
            {
                case View.Category: return LoadCategoryAsync();
                // Passes -1 as the page, unlike the zero-based indexes the pager and buttons send.
                case View.Thread:   return LoadThreadAsync(-1);
                case View.Home:     return ShowHomeAsync();
                // The new-thread form fetches nothing, so default returns null and the form is
                // left as it is.
                default:            return null;
            }
        }

        private void Toast(string t)
        {
            // Empty or null messages are dropped, so callers can pass a server error message
            // without checking it first.
            if (!string.IsNullOrEmpty(t)) ToastRequested?.Invoke(t);
        }

        // ------------------------------------------------------------ home

        private async Awaitable ShowHomeAsync()
        {
            _view = View.Home;
            int req = ++_req;

            var r = await _game.GetForumHomeAsync();
            // A failed fetch leaves the previous body in place; a stale one (req behind _req) is
            // ignored so a newer load can draw.
            if (!r.Ok || req != _req) return;

            _body.Clear();
            // Only the home view rewrites the subtitle; the category and thread views keep
            // whatever it last said.
            _sub.text = "Season " + r.Data.seasonNo + "  -  threads and posts are renewed at the start of every season.";

            var scroll = TeamUi.Scroll("soc-scroll");
            var cats = TeamUi.Div("soc-cats");

            foreach (var c in r.Data.categories)
            {
                var cat = c;

                var card = TeamUi.Div("card", "soc-cat");
                card.Add(TeamUi.Text(cat.title.ToUpperInvariant(), "soc-cat-title"));
                card.Add(TeamUi.Text(cat.description, "soc-cat-desc"));

                var stats = TeamUi.Div("soc-cat-stats");
                stats.Add(TeamUi.Text(cat.threads + " threads", "soc-stat"));
                stats.Add(TeamUi.Text(cat.posts + " posts", "soc-stat"));
                card.Add(stats);

                // The "Latest" line appears only when the category has a last thread title.
                if (!string.IsNullOrEmpty(cat.lastTitle))
                    card.Add(TeamUi.Text("Latest: " + cat.lastTitle + "  -  " + cat.lastBy + ", " + SocialUi.Ago(cat.lastAt), "soc-cat-last"));

                card.RegisterCallback<ClickEvent>(_ =>
                {
                    AudioManager.Play(Sfx.UiClick, 0.7f);
                    OpenCategory(cat.id, cat.title);
                });

                cats.Add(card);
            }

            scroll.Add(cats);
            _body.Add(scroll);
        }

        /// <summary>
        /// Opening a category always starts at page 0 with an empty search, whatever was used in
        /// the previous category.
        /// </summary>
        private Awaitable OpenCategory(string id, string title)
        {
            _category = id;
            _categoryTitle = title;
            _page = 0;
            _search = "";
            return LoadCategoryAsync();
        }

        // ------------------------------------------------------------ category

        private async Awaitable LoadCategoryAsync()
        {
            _view = View.Category;
            int req = ++_req;

            var r = await _game.GetForumThreadsAsync(_category, _page, _search);
            if (!r.Ok || req != _req) return;
            var d = r.Data;

            _body.Clear();

            var bar = TeamUi.Div("soc-bar");
            bar.Add(TeamUi.Btn("< FORUM", () => ShowHomeAsync(), "btn-ghost", "btn-sm"));
            bar.Add(TeamUi.Text(d.categoryTitle.ToUpperInvariant(), "soc-bar-title"));

            var search = new TextField { maxLength = 40, value = _search };
            search.AddToClassList("field");
            search.AddToClassList("soc-search");
            search.textEdition.placeholder = "Search threads...";
            // Search runs only on Enter, not per keystroke, and restarts paging at page 0 so a
            // narrowed result is not asked for beyond its end.
            search.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                { _search = search.value; _page = 0; LoadCategoryAsync(); }
            });
            bar.Add(search);
            bar.Add(TeamUi.Btn("NEW THREAD", ShowNewThread, "btn-primary", "btn-sm"));
            _body.Add(bar);

            _body.Add(TeamUi.Text(d.categoryDescription, "hint", "soc-desc"));

            var scroll = TeamUi.Scroll("soc-scroll");
            var list = TeamUi.Div("soc-threads");

            if (d.threads.Length == 0)
                list.Add(TeamUi.Text("No threads here yet. Start the first one!", "hint", "soc-empty"));

            foreach (var t in d.threads)
            {
                var th = t;

                var card = TeamUi.Div("card", "soc-thread");
                if (th.pinned) card.AddToClassList("soc-pinned");

                var main = TeamUi.Div("soc-thread-main");

                var title = TeamUi.Div("soc-thread-titlerow");
                if (th.pinned) title.Add(TeamUi.Text("PINNED", "chip", "chip-accent", "soc-pin"));
                if (th.locked) title.Add(TeamUi.Text("LOCKED", "chip", "soc-pin"));
                title.Add(TeamUi.Text(th.title, "soc-thread-title"));
                main.Add(title);

                main.Add(TeamUi.Text("Started by " + th.authorName + "  -  " + SocialUi.Ago(th.createdAt), "soc-thread-meta"));
                card.Add(main);

                var side = TeamUi.Div("soc-thread-side");
                side.Add(TeamUi.Text(th.posts + (th.posts == 1 ? " post" : " posts"), "soc-stat"));
                side.Add(TeamUi.Text("Last: " + th.lastBy + ", " + SocialUi.Ago(th.lastAt), "soc-thread-meta"));
                card.Add(side);

                card.RegisterCallback<ClickEvent>(_ =>
                {
                    AudioManager.Play(Sfx.UiClick, 0.7f);
                    _threadId = th.id;
                    // Clears any reply target left from another thread, and the thread opens at
                    // its first page.
                    _replyTo = 0;
                    LoadThreadAsync(0);
                });

                list.Add(card);
            }

            scroll.Add(list);
            _body.Add(scroll);

            // Rounds up to whole pages and never goes below one: total 45 with pageSize 20 gives
            // 2.25, so 3 pages, and total 0 gives 1 page with no pager. Max(1, pageSize) keeps a
            // zero page size from dividing by zero.
            int pages = Mathf.Max(1, Mathf.CeilToInt((float)d.total / Mathf.Max(1, d.pageSize)));
            if (pages > 1) _body.Add(Pager(d.page, pages, p => { _page = p; LoadCategoryAsync(); }));
        }

        /// <summary>
        /// Builds a prev / label / next row for a zero-based page. The label shows page+1, and the
        /// targets are clamped to 0..pages-1. The buttons are disabled at either end, so page 0 of
        /// 3 reads "1 / 3" with "&lt;" disabled.
        /// </summary>
        private static VisualElement Pager(int page, int pages, Action<int> go)
        {
            var row = TeamUi.Div("sim-pager", "soc-pager");
            var prev = TeamUi.Btn("<", () => go(Mathf.Max(0, page - 1)), "icon-btn", "cal-nav");
            prev.SetEnabled(page > 0);
            row.Add(prev);
            row.Add(TeamUi.Text((page + 1) + " / " + pages, "sim-pager-label"));
            var next = TeamUi.Btn(">", () => go(Mathf.Min(pages - 1, page + 1)), "icon-btn", "cal-nav");
            next.SetEnabled(page < pages - 1);
            row.Add(next);
            return row;
        }

        // ----------------------------------------------------------- new thread

        private void ShowNewThread()
        {
            // Draws without a server request and without bumping _req. Back and Cancel simply
            // reload the category at its current page and search.
            _view = View.NewThread;
            _body.Clear();

            var bar = TeamUi.Div("soc-bar");
            bar.Add(TeamUi.Btn("< BACK", () => LoadCategoryAsync(), "btn-ghost", "btn-sm"));
            bar.Add(TeamUi.Text("NEW THREAD IN " + _categoryTitle.ToUpperInvariant(), "soc-bar-title"));
            _body.Add(bar);

            var card = TeamUi.Div("card", "soc-form");
            var title = TeamUi.Field(card, "TITLE", "A short, clear title", 80);
            card.Add(TeamUi.Text("FIRST POST", "field-label"));
            var body = new TextField { multiline = true, maxLength = 3000 };
            body.AddToClassList("field");
            body.AddToClassList("soc-post-field");
            card.Add(body);
            card.Add(TeamUi.Text("Be kind and keep it about football. Posts that break the forum rules can be removed.", "hint", "soc-rules"));

            var actions = TeamUi.Div("soc-form-actions");
            actions.Add(TeamUi.Btn("CANCEL", () => LoadCategoryAsync(), "btn-ghost", "btn-sm"));

            // Declared before assignment so the click lambda can capture the button and pass it to
            // CreateThreadAsync for disabling.
            Button post = null;
            post = TeamUi.Btn("POST THREAD", () => CreateThreadAsync(title.value, body.value, post), "btn-primary", "btn-sm");
            actions.Add(post);
            card.Add(actions);
            _body.Add(card);
        }

        private async Awaitable CreateThreadAsync(string title, string body, Button btn)
        {
            // The button stays disabled while the request is in flight so a second click cannot
            // post the thread twice; it is re-enabled whether the call succeeds or fails.
            btn.SetEnabled(false);
            var r = await _game.CreateThreadAsync(_category, title, body);
            btn.SetEnabled(true);

            if (!r.Ok)
            {
                // On failure the form is kept with its text, and the server's message is preferred
                // over the generic one.
                Toast(string.IsNullOrEmpty(r.ErrorMessage) ? "Could not create the thread." : r.ErrorMessage);
                AudioManager.Play(Sfx.UiError, 0.7f);
                return;
            }

            AudioManager.Play(Sfx.UiLevelUp, 0.8f);

            // The new thread's id comes back as a string. If it does not parse, TryParse leaves
            // _threadId at 0 and thread 0 is requested.
            long.TryParse(r.Data.value, out _threadId);
            _replyTo = 0;
            await LoadThreadAsync(0);
        }

        // ------------------------------------------------------------ thread

        private async Awaitable LoadThreadAsync(int page)
        {
            _view = View.Thread;
            int req = ++_req;

            var r = await _game.GetForumThreadAsync(_threadId, page);
            // Only a failure of the still-current request is reported. It shows a toast and falls
            // back to the category list, while failures of superseded requests are silent.
            if (!r.Ok || req != _req)
            {
                if (!r.Ok && req == _req)
                {
                    Toast("That thread does not exist any more.");
                    await LoadCategoryAsync();
                }
                return;
            }
            var d = r.Data;

            _body.Clear();

            var bar = TeamUi.Div("soc-bar");
            bar.Add(TeamUi.Btn("< " + _categoryTitle.ToUpperInvariant(), () => LoadCategoryAsync(), "btn-ghost", "btn-sm"));
            bar.Add(TeamUi.Text(d.thread.title, "soc-bar-title"));
            // Refresh reloads the page index this response reported, not the one that was
            // requested.
            bar.Add(TeamUi.Btn("REFRESH", () => LoadThreadAsync(d.page), "btn-ghost", "btn-sm"));
            _body.Add(bar);

            var scroll = TeamUi.Scroll("soc-scroll");
            var posts = TeamUi.Div("soc-posts");

            foreach (var p in d.posts)
            {
                // Per-post copies captured by the Like and Reply lambdas.
                long pid = p.id;
                string who = p.authorName;

                var card = TeamUi.Div("card", "soc-post");
                if (p.staff) card.AddToClassList("soc-post-staff");

                var head = TeamUi.Div("soc-post-head");
                // Authors with an id get a clickable name that raises PlayerRequested; authors
                // without one are shown as plain text.
                if (!string.IsNullOrEmpty(p.authorId))
                {
                    string aid = p.authorId;
                    head.Add(TeamUi.LinkLabel(p.authorName, () => PlayerRequested?.Invoke(aid)));
                }
                else
                {
                    head.Add(TeamUi.Text(p.authorName, "soc-author"));
                }
                if (p.staff) head.Add(TeamUi.Text("STAFF", "chip", "chip-accent"));
                head.Add(TeamUi.Text(SocialUi.Ago(p.createdAt), "soc-thread-meta"));
                card.Add(head);

                // A quote line is shown only when the post replies to another post and the server
                // sent that post's author name.
                if (p.replyTo > 0 && !string.IsNullOrEmpty(p.replyName))
                    card.Add(TeamUi.Text("In reply to " + p.replyName + ": " + p.replyText, "soc-quote"));

                card.Add(TeamUi.Text(p.body, "soc-post-body"));

                var actions = TeamUi.Div("soc-post-actions");
                // The label shows the server's like count, and the highlight class follows the
                // server's flag for the current user.
                var like = TeamUi.Btn((p.liked ? "LIKED  " : "LIKE  ") + p.likes, () => LikeAsync(pid, d.page), "wc-act");
                like.EnableInClassList("wc-react-mine", p.liked);
                actions.Add(like);
                // Locked threads still allow Like but offer no Reply button.
                if (!d.thread.locked)
                    actions.Add(TeamUi.Btn("REPLY", () => { _replyTo = pid; _replyName = who; LoadThreadAsync(d.page); }, "wc-act"));
                card.Add(actions);

                posts.Add(card);
            }

            scroll.Add(posts);
            _body.Add(scroll);

            int pages = Mathf.Max(1, Mathf.CeilToInt((float)d.total / Mathf.Max(1, d.pageSize)));
            if (pages > 1) _body.Add(Pager(d.page, pages, p => LoadThreadAsync(p)));

            // A locked thread ends the view with a notice and no composer.
            if (d.thread.locked)
            {
                _body.Add(TeamUi.Text("This thread is locked.", "hint", "soc-rules"));
                return;
            }

            // the reply composer
            var compose = TeamUi.Div("card", "soc-composer");

            if (_replyTo > 0)
            {
                var quote = TeamUi.Div("wc-reply");
                quote.Add(TeamUi.Text("Replying to " + _replyName, "wc-reply-text"));
                // "X" clears the reply target and redraws, so the next post is a plain reply.
                quote.Add(TeamUi.Btn("X", () => { _replyTo = 0; LoadThreadAsync(d.page); }, "icon-btn", "wc-reply-x"));
                compose.Add(quote);
            }

            var field = new TextField { multiline = true, maxLength = 3000 };
            field.AddToClassList("field");
            field.AddToClassList("soc-reply-field");
            field.textEdition.placeholder = "Write your reply...";
            compose.Add(field);

            var actionsRow = TeamUi.Div("soc-form-actions");
            Button post2 = null;
            post2 = TeamUi.Btn("POST REPLY", () => ReplyAsync(field.value, post2), "btn-primary", "btn-sm");
            actionsRow.Add(post2);
            compose.Add(actionsRow);
            _body.Add(compose);
        }

        private async Awaitable ReplyAsync(string text, Button btn)
        {
            btn.SetEnabled(false);
            // Sends the current _replyTo, which is 0 unless a post's Reply was chosen.
            var r = await _game.ReplyThreadAsync(_threadId, _replyTo, text);
            btn.SetEnabled(true);

            // On failure nothing is redrawn, so the typed text and the reply target stay for
            // another try.
            if (!r.Ok)
            {
                Toast(string.IsNullOrEmpty(r.ErrorMessage) ? "Could not post the reply." : r.ErrorMessage);
                AudioManager.Play(Sfx.UiError, 0.7f);
                return;
            }

            AudioManager.Play(Sfx.UiLevelUp, 0.8f);
            // The reply target is cleared only after a successful post, before the thread is
            // reloaded.
            _replyTo = 0;
            await LoadThreadAsync(-1);
        }

        private async Awaitable LikeAsync(long postId, int page)
        {
            // The like call's result is not checked; the page is reloaded either way.
            await _game.LikePostAsync(postId);
            await LoadThreadAsync(page); // re-read both the count and your own highlight
        }

        /// <summary>
        /// NewThread is the one view with no loader, which is why Reload has no case for it.
        /// </summary>
        private enum View { Home, Category, Thread, NewThread }
    }
}
