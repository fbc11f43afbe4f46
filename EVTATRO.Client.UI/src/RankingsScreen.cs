/*
 * Shows ranking boards fetched from GameApi for three filters: kind (players or teams), period and
 * competition. Chip groups built by RenderControls and Group change a filter, redraw the chips and
 * start LoadAsync. LoadAsync keeps only the newest response, stores it and picks a valid board
 * key, then Render draws the selected board's rows in two columns next to a category list.
 * Clicking a category redraws from the stored data without a new request, while clicking a row
 * raises PlayerRequested or TeamRequested with its id.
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
    /// <summary>
    /// All-time and season leaderboards: player list, team list, a board picker and the
    /// top-15 of the selected board.
    /// </summary>
    public sealed class RankingsScreen
    {
        private readonly GameApi _game;
        private readonly VisualElement _chips, _main, _leaders;
        private readonly Label _sub;
        private RankingsDto _data;
        /// <summary>
        /// Request counter: each load takes the next number, and only the newest response is
        /// applied.
        /// </summary>
        private int _req;

        public event Action<string> PlayerRequested, TeamRequested;

        // Filters survive a panel re-open; the board key selects the list on view.
        private string _kind = "players", _scope = "career", _comp = "all";
        private string _board = "";
        /// <summary>
        /// Starts at the minimum date so the first time the screen is shown always counts as stale
        /// and triggers a load.
        /// </summary>
        private DateTime _loadedAt = DateTime.MinValue;

        public RankingsScreen(VisualElement host, GameApi game)
        {
            _game = game;
            host.Clear();
            var root = TeamUi.Div("rk-root");

            var header = TeamUi.Div("trn-header");
            var titles = TeamUi.Div();
            titles.Add(TeamUi.Text("LEADERBOARDS", "kicker"));
            titles.Add(TeamUi.Text("RANKINGS", "dash-title"));
            _sub = TeamUi.Text("", "dash-sub");
            titles.Add(_sub);
            header.Add(titles);
            root.Add(header);

            _chips = TeamUi.Div("rk-controls");
            root.Add(_chips);

            var body = TeamUi.Div("rk-body");
            _main = TeamUi.Div("card", "rk-main");
            _leaders = TeamUi.Div("card", "rk-leaders");
            body.Add(_main);
            body.Add(_leaders);
            root.Add(body);
            host.Add(root);
            // Only the controls are drawn here; the lists stay empty until SetVisible or a chip
            // starts the first load.
            RenderControls();
        }

        /// <summary>
        /// Hiding does nothing. Because the load time is set only after a successful response, a
        /// failed load is retried on the next open.
        /// </summary>
        public void SetVisible(bool v)
        {
            // Fresh numbers when the leaderboards are opened, at most every 20 s after that.
            if (v && (DateTime.UtcNow - _loadedAt).TotalSeconds > 20) LoadAsync();
        }

        private void RenderControls()
        {
            _chips.Clear();
            // Switching between players and teams clears the board key, since board keys belong to
            // one kind; LoadAsync then falls back to the first board.
            Group("SHOW", new[] { ("players", "PLAYERS"), ("teams", "TEAMS") }, _kind, k =>
                { _kind = k; _board = ""; });
            Group("PERIOD", new[] { ("career", "CAREER"), ("season", "THIS SEASON") }, _scope,
                k => _scope = k);
            Group("COMPETITION", new[] { ("all", "ALL"), ("league", "LEAGUE"), ("cup", "CUPS"),
                ("tournament", "TOURNAMENTS"), ("worldcup", "WORLD CUP") }, _comp, k => _comp = k);
        }

        private async Awaitable LoadAsync()
        {
            // If chip A starts request 1 and chip B starts request 2, a late reply to request 1
            // sees 1 != 2 and is dropped. Failed replies are dropped too, leaving the previous
            // data on screen.
            int req = ++_req;
            var res = await _game.GetRankingsAsync(_kind, _scope, _comp);
            if (!res.Ok || req != _req) return;
            _loadedAt = DateTime.UtcNow;
            _data = res.Data;
            // A board key missing from the new data is replaced by the first board's key, or by an
            // empty string when no boards came back.
            if (string.IsNullOrEmpty(_board) || _data.boards.All(b => b.key != _board))
                _board = _data.boards.Length > 0 ? _data.boards[0].key : "";
            Render();
        }

        private void Render()
        {
            // Draws only from the stored response; nothing is shown before the first successful
            // load.
            var d = _data;
            if (d == null) return;
            _sub.text = (d.kind == "teams" ? "TOP 15 TEAMS" : "TOP 15 PLAYERS") + "  -  " +
                (d.scope == "season" ? "SEASON " + d.seasonNo : "ALL SEASONS") +
                (d.comp == "all" ? "" : "  -  " + d.comp.ToUpperInvariant());
            bool teams = d.kind == "teams";

            _main.Clear();
            // Falls back to the first board if the key is not found, and stops after the subtitle
            // when there are no boards.
            var board = d.boards.FirstOrDefault(b => b.key == _board) ?? (d.boards.Length > 0 ? d.boards[0] : null);
            if (board == null) return;
            _main.Add(TeamUi.Text(board.title, "card-label", "rk-title"));
            _main.Add(TeamUi.Text(string.IsNullOrEmpty(board.note) ? " " : board.note, "rk-note"));
            if (board.rows.Length == 0)
                _main.Add(TeamUi.Text("Nobody has qualified for this list yet.", "hint", "rk-empty"));
            else
            {
                var cols = TeamUi.Div("rk-cols");
                var left = TeamUi.Div("rk-col");
                var right = TeamUi.Div("rk-col");
                // Rows with index 0 to 7 go to the left column and the rest to the right, so a
                // 15-row board splits 8 and 7.
                for (int i = 0; i < board.rows.Length; i++)
                    (i < 8 ? left : right).Add(Row(board.rows[i], teams));
                cols.Add(left);
                cols.Add(right);
                _main.Add(cols);
            }

            _leaders.Clear();
            _leaders.Add(TeamUi.Text("CATEGORIES", "card-label"));
            foreach (var b in d.boards)
            {
                string key = b.key;
                var cat = TeamUi.Div("rk-cat");
                cat.EnableInClassList("rk-cat-on", b.key == board.key);
                cat.Add(TeamUi.Text(b.title, "rk-cat-title"));
                var lead = b.rows.Length > 0 ? b.rows[0] : null;
                cat.Add(TeamUi.Text(lead != null ? lead.name + "  -  " + lead.value : "no entries", "rk-cat-leader"));
                // Picking a category only changes the key and redraws from the stored data; no
                // request is made.
                cat.RegisterCallback<ClickEvent>(ce =>
                {
                    AudioManager.Play(Sfx.UiSelect, 0.7f);
                    _board = key;
                    Render();
                });
                _leaders.Add(cat);
            }
        }

        private VisualElement Row(RankRowDto r, bool teams)
        {
            var row = TeamUi.Div("rk-row");
            if (r.rank <= 3) row.AddToClassList("rk-top");
            // Ranks 1 to 3 get their own class and every rank from 4 down shares rk-r4, since Min
            // caps the number at 4.
            row.AddToClassList("rk-r" + Mathf.Min(r.rank, 4));
            row.Add(TeamUi.Text(r.rank.ToString(), "rk-rank"));
            row.Add(SeasonUi.Crest(r.shortName, r.color1, r.color2, 0, "rk-crest"));
            var mid = TeamUi.Div("rk-mid");
            mid.Add(TeamUi.Text(r.name, "rk-name"));
            string sub = r.sub;
            // Player rows put the position before the subtitle when there is one; team rows show
            // the subtitle unchanged.
            if (!teams && !string.IsNullOrEmpty(r.position)) sub = r.position + "  |  " + sub;
            mid.Add(TeamUi.Text(sub, "rk-sub"));
            row.Add(mid);
            row.Add(TeamUi.Text(r.value, "rk-value"));
            string id = r.id;
            row.RegisterCallback<ClickEvent>(ce =>
            {
                AudioManager.Play(Sfx.UiClick, 0.7f);
                if (teams) TeamRequested?.Invoke(id);
                else PlayerRequested?.Invoke(id);
            });
            return row;
        }

        private void Group(string label, (string key, string text)[] items, string current,
            Action<string> set)
        {
            var box = TeamUi.Div("rk-group");
            box.Add(TeamUi.Text(label, "rk-group-label"));
            foreach (var it in items)
            {
                string key = it.key;
                // Each chip stores its own key, rebuilds all groups so the highlight follows the
                // new value, and starts a load without awaiting it.
                var b = TeamUi.Chip(it.text, () => { set(key); RenderControls(); _ = LoadAsync(); });
                b.EnableInClassList("tm-chip-on", current == key);
                box.Add(b);
            }
            _chips.Add(box);
        }
    }
}
