/*
 * Shows the controlling user's in-match command panel. State snapshots arrive through Feed, which
 * stores the latest one and passes it to Apply. Apply hides the panel, starts loading the command
 * catalog, or picks a tab, then calls Rebuild and Refresh. Rebuild recreates the tab and command
 * buttons only when a key built from the player's situation changes, while Refresh updates text,
 * the energy bar, highlights, the countdown and notes on every state. Clicks go through SendAsync,
 * whose reply updates the shared player snapshot and note sequence. The catalog is fetched once
 * and is not cleared by Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Your Player's command panel during a match. Only shows when YOU control a player. Everyone else has
    /// it hidden and just watches.
    ///
    /// The buttons come from the server's data so there is one list in the game, not two.
    /// </summary>
    public sealed class MatchCommandPanel
    {
        public readonly VisualElement Root = TeamUi.Div("cp-root");

        private readonly GameApi _game;
        private string _matchId = "";
        /// <summary>
        /// Command catalog from the server; null until the first successful load, and Apply shows
        /// nothing while it is null.
        /// </summary>
        private MatchCommandDto[] _all;
        private readonly Dictionary<string, Button> _tabBtn = new();
        private readonly Dictionary<string, Button> _cmdBtn = new();
        /// <summary>
        /// Current tab id: "off", "ball" or "set".
        /// </summary>
        private string _tab = "off";
        /// <summary>
        /// Signature of the last built layout; clearing it forces the next Rebuild to recreate
        /// every button.
        /// </summary>
        private string _builtKey = "";
        /// <summary>
        /// -1 means no note sequence has been seen yet, so the first one received is recorded
        /// without showing a note.
        /// </summary>
        private int _lastNoteSeq = -1;
        private bool _loading;

        private readonly Label _title;
        private readonly Label _pos;
        private readonly Label _perf;
        private readonly Label _note;
        private readonly Label _wait;
        private readonly VisualElement _energyFill;
        private readonly VisualElement _tabs;
        private readonly VisualElement _grid;

        public MatchCommandPanel(GameApi game)
        {
            _game = game;
            Root.style.display = DisplayStyle.None;

            var head = TeamUi.Div("cp-head");
            _title = TeamUi.Text("YOUR PLAYER", "cp-title");
            _pos = TeamUi.Text("", "cp-pos");

            var energy = TeamUi.Div("cp-energy");
            _energyFill = TeamUi.Div("cp-energy-fill");
            energy.Add(_energyFill);

            _perf = TeamUi.Text("", "cp-perf");
            _wait = TeamUi.Text("", "cp-wait");
            _wait.style.display = DisplayStyle.None;
            _note = TeamUi.Text("", "cp-note");

            head.Add(_title);
            head.Add(_pos);
            head.Add(energy);
            head.Add(_perf);
            head.Add(_wait);
            head.Add(TeamUi.Div("cp-fill"));
            head.Add(_note);
            Root.Add(head);

            _tabs = TeamUi.Div("cp-tabs");
            Root.Add(_tabs);
            _grid = TeamUi.Div("cp-grid");
            Root.Add(_grid);
        }

        public void Reset(string matchId)
        {
            // Only per-match state is cleared here; _all stays, so a new match reuses the already
            // loaded catalog.
            _matchId = matchId ?? "";
            _you = null;
            _builtKey = "";
            _lastNoteSeq = -1;
            _manualTab = false;
            _tab = "off";
            Root.style.display = DisplayStyle.None;
        }

        private async Awaitable LoadCatalogAsync()
        {
            // _loading stops overlapping requests when several states arrive before the first
            // reply.
            if (_all != null || _loading) return;
            _loading = true;
            try
            {
                var r = await _game.GetMatchCommandsAsync();
                // A failed or empty reply, or a thrown exception, leaves _all null, so the next
                // Apply starts another attempt.
                if (r.Ok && r.Data?.commands != null) _all = r.Data.commands;
            }
            catch (Exception) { }
            finally { _loading = false; }
        }

        /// Hide unless YOU have a player on the pitch (slot -1 when you have none).
        public void Apply(MatchStateDto s)
        {
            var me = s?.you;
            if (me == null || me.slot < 0 || s.finished)
            {
                if (Root.style.display != DisplayStyle.None) Root.style.display = DisplayStyle.None;
                _you = null;
                return;
            }
            // The load is not awaited: this state is dropped and the panel appears on the first
            // state after the catalog has arrived.
            if (_all == null) { _ = LoadCatalogAsync(); return; }

            _you = me;
            if (Root.style.display != DisplayStyle.Flex) Root.style.display = DisplayStyle.Flex;

            // Counts as a set piece only if a restart other than kick-off is active and this
            // player takes it or his team owns it.
            var setPiece = me.restart != "" && me.restart != "KickOff" && (me.taker || me.restartMine);
            // A tab the user picked by hand stays until possession or the restart changes. After
            // that the tab is chosen automatically again.
            if (me.hasBall != _lastHasBall || me.restart != _lastRestart) _manualTab = false;
            _lastHasBall = me.hasBall;
            _lastRestart = me.restart;

            if (!_manualTab)
                _tab = setPiece ? "set" : me.hasBall ? "ball" : "off";

            // If the piece ended with the set-piece tab open, fall back.
            if (_tab == "set" && !setPiece) _tab = me.hasBall ? "ball" : "off";

            Rebuild(setPiece);
            Refresh(setPiece);
        }

        private IEnumerable<MatchCommandDto> Visible(string tab)
        {
            var me = _you;
            foreach (var c in _all)
            {
                // Commands are limited to the player's position in every tab.
                if (!c.positions.Contains(me.position)) continue;
                if (tab == "set")
                {
                    if (c.when != "set") continue;
                    // Style commands in the set tab only apply to goal kicks, whoever takes them.
                    if (c.kind == "style") { if (me.restart != "GoalKick") continue; }
                    else if (c.kind == "taker")
                    {
                        // Taker-kind commands go to teammates of the taker, not the taker. Their
                        // restart field is a comma list, e.g. "Corner,FreeKick" matches a corner.
                        if (me.taker || !me.restartMine) continue;
                        if (!c.restart.Split(',').Contains(me.restart)) continue;
                    }
                    else if (!me.taker) continue;
                    else if (c.restart != me.restart) continue;
                    yield return c;
                    continue;
                }
                if (c.when != tab) continue;
                yield return c;
            }
        }

        private void Rebuild(bool setPiece)
        {
            // Example key: "CM|ball|False||False|False". Any change in position, tab or restart
            // role rebuilds the buttons. Other changes only go through Refresh.
            var key = _you.position + "|" + _tab + "|" + setPiece + "|" + _you.restart
                      + "|" + _you.taker + "|" + _you.restartMine;
            if (key == _builtKey) return;
            _builtKey = key;

            _tabs.Clear();
            // Cleared with the tabs so Refresh highlights only buttons that are still on screen.
            _tabBtn.Clear();
            AddTab("off", "WITHOUT BALL");
            AddTab("ball", "WITH BALL");
            if (setPiece) AddTab("set", SetTitle(_you.restart).ToUpperInvariant());

            // The lambda reads _tab when clicked, so AUTO sends the reset command for whichever
            // tab is open then.
            var auto = TeamUi.Btn("AUTO", () => SendAsync(_tab == "off" ? "auto_off" : _tab == "ball" ? "auto_ball" : "auto_style"), "cp-auto");
            auto.tooltip = "Let him decide again.";
            _tabs.Add(auto);

            _grid.Clear();
            _cmdBtn.Clear();
            int n = 0;
            foreach (var c in Visible(_tab))
            {
                var cc = c;
                var b = TeamUi.Btn(c.label, () => SendAsync(cc.id), "cp-btn");
                b.tooltip = c.hint;
                _cmdBtn[c.id] = b;
                _grid.Add(b);
                n++;
            }
            if (n == 0) _grid.Add(TeamUi.Text("No commands for this situation.", "cp-empty"));
        }

        private static string SetTitle(string restart) => restart switch
        {
            "FreeKick" => "Free kick",
            "Corner" => "Corner",
            "Penalty" => "Penalty",
            "ThrowIn" => "Throw-in",
            "GoalKick" => "Goal kick",
            _ => "Set piece",
        };

        private void AddTab(string id, string label)
        {
            // Clearing _builtKey and replaying the last stored state redraws the panel at once
            // instead of waiting for the next server update.
            var b = TeamUi.Btn(label, () => { _tab = id; _manualTab = true; _builtKey = ""; Apply(_lastState); }, "cp-tab");
            _tabBtn[id] = b;
            _tabs.Add(b);
        }

        private void Refresh(bool setPiece)
        {
            var me = _you;
            _title.text = "YOUR PLAYER";
            _pos.text = me.position;
            // Energy is treated as 0 to 100 and becomes the fill width, e.g. 42 gives 42% width.
            _energyFill.style.width = Length.Percent(Mathf.Clamp(me.energy, 0f, 100f));
            // Below 30 is red, below 55 yellow, otherwise green; 42 shows yellow.
            _energyFill.style.backgroundColor = me.energy < 30f ? new Color(1f, 0.36f, 0.43f)
                : me.energy < 55f ? new Color(0.96f, 0.77f, 0.32f) : new Color(0f, 0.90f, 0.46f);
            _perf.text = me.performance + "%";

            foreach (var kv in _tabBtn) kv.Value.EnableInClassList("cp-tab-on", kv.Key == _tab);
            foreach (var kv in _cmdBtn)
            {
                // A command is lit when its id matches the player's current stance, intent or
                // style.
                var on = kv.Key == me.stance || kv.Key == me.intent || kv.Key == me.style;
                kv.Value.EnableInClassList("cp-btn-on", on);
            }

            if (me.taker && me.waitLeft > 0.05f)
            {
                _wait.style.display = DisplayStyle.Flex;
                // Rounded up so the last fraction still shows, e.g. 2.3 seconds left shows "CHOOSE
                // 3s".
                _wait.text = "CHOOSE  " + Mathf.CeilToInt(me.waitLeft) + "s";
            }
            else _wait.style.display = DisplayStyle.None;

            if (me.noteSeq != _lastNoteSeq)
            {
                // A new sequence number means the server has a new result for the player's last
                // command. Code 0 is shown as success.
                if (_lastNoteSeq >= 0) ShowNote(NoteText(me.noteCode), me.noteCode == 0);
                _lastNoteSeq = me.noteSeq;
            }
            // Notes clear 3.2 real-time seconds after ShowNote, but only when a later Refresh
            // runs.
            if (_noteUntil > 0 && Time.realtimeSinceStartup > _noteUntil)
            {
                _note.text = "";
                _noteUntil = 0f;
            }
        }

        private static string NoteText(int code) => code switch
        {
            0 => "Carried out",
            1 => "He ignored it",
            2 => "Too tired for that",
            3 => "Not possible - he played on",
            4 => "Too soon",
            _ => "",
        };

        private void ShowNote(string text, bool good)
        {
            _note.text = text;
            _note.EnableInClassList("cp-note-bad", !good);
            _note.EnableInClassList("cp-note-good", good);
            _noteUntil = Time.realtimeSinceStartup + 3.2f;
        }

        private float _noteUntil;
        private bool _lastHasBall;
        private bool _manualTab;
        private string _lastRestart = "";
        private MatchYouDto _you;
        private MatchStateDto _lastState;

        public void Feed(MatchStateDto s)
        {
            _lastState = s;
            Apply(s);
        }

        private async Awaitable SendAsync(string id)
        {
            if (string.IsNullOrEmpty(_matchId)) return;
            AudioManager.Play(Sfx.UiClick, 0.6f, 1f);
            var r = await _game.MatchCommandAsync(_matchId, id);
            if (r.Data == null) { ShowNote(r.ErrorMessage ?? "Could not send the command.", false); return; }
            // Recording the reply's sequence stops the next state from showing the same note a
            // second time.
            if (r.Data.you != null) { _lastNoteSeq = r.Data.you.noteSeq; _you = r.Data.you; }
            ShowNote(r.Data.message ?? "", r.Data.ok);
            if (_you != null) Refresh(_you.restart != "" && (_you.taker || _you.restartMine));
        }
    }
}
