using System;
using Game.Contracts;
using EVTATRO.Client.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// One place that renders a team's chat room.
    ///
    /// Cost control, because bandwidth and battery are scarce on a phone:
    ///   - The caller polls this on its own clock; nothing here talks to the network.
    ///   - This control does no work at all when nothing arrived: Rebuild() is skipped unless a visible
    ///     signature moved.
    ///   - Nothing ticks. The view redraws on demand, never on a timer.
    /// </summary>
    internal sealed class ChatView : VisualElement
    {
        readonly bool _rich;
        readonly string _me;

        readonly ScrollView _scroll;
        readonly TextField _input;
        readonly VisualElement _replyBar;
        readonly Label _replyText;
        readonly Label _empty;

        long _replyTo;
        long _pickerFor;     // the message whose reaction picker is open; one at a time keeps the rows short
        string _signature = "";
        WorldMessageDto[] _last = Array.Empty<WorldMessageDto>();

        /// <summary>Fired with the typed text and the message being replied to (0 = none).</summary>
        public event Action<string, long> SendRequested;

        /// <summary>Fired with a message id and a reaction code.</summary>
        public event Action<long, string> ReactRequested;

        /// <summary>Fired with a player's account id when their name is tapped (rich mode only).</summary>
        public event Action<string> PlayerRequested;

        public ChatView(bool rich, string meId, string placeholder)
        {
            _rich = rich;
            _me = meId;
            AddToClassList("wc-root");

            _scroll = TeamUi.Scroll("wc-scroll");
            Add(_scroll);

            _empty = TeamUi.Text("No messages yet. Be the first to say something.", "hint", "wc-empty");
            _scroll.Add(_empty);

            _replyBar = TeamUi.Div("wc-reply");
            _replyText = TeamUi.Text("", "wc-reply-text");
            _replyBar.Add(_replyText);
            _replyBar.Add(TeamUi.Btn("X", () => SetReply(0, ""), "icon-btn", "wc-reply-x"));
            _replyBar.style.display = DisplayStyle.None;
            Add(_replyBar);

            var composer = TeamUi.Div("wc-composer");
            // The rich room allows 240 characters, the plain one 300.
            _input = new TextField { maxLength = rich ? 240 : 300 };
            _input.AddToClassList("field");
            _input.AddToClassList("wc-input");
            _input.textEdition.placeholder = placeholder;
            // Enter submits and is stopped here so the key does not also reach parents or insert
            // into the field.
            _input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    e.StopPropagation();
                    Submit();
                }
            }, TrickleDown.NoTrickleDown);
            composer.Add(_input);
            composer.Add(TeamUi.Btn("SEND", Submit, "btn-primary", "btn-sm", "wc-send"));
            Add(composer);
        }

        public void Focus() => _input.Focus();

        void Submit()
        {
            // Whitespace-only input sends nothing and leaves the field untouched.
            var text = (_input.value ?? "").Trim();
            if (text.Length == 0) return;
            _input.value = "";
            AudioManager.Play(Sfx.UiType, 0.7f);
            SendRequested?.Invoke(text, _replyTo);
            // The reply target is cleared only after the event has carried it, so the send still
            // reports which message it answered.
            SetReply(0, "");
        }

        /// <summary>
        /// An id of 0 or less hides the reply bar and means no reply.
        /// </summary>
        void SetReply(long id, string label)
        {
            _replyTo = id;
            _replyBar.style.display = id > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _replyText.text = id > 0 ? "Replying to " + label : "";
        }

        public void Clear()
        {
            // Resetting the signature makes the next Set rebuild even if it carries the same
            // messages as before the clear.
            _signature = "";
            _last = Array.Empty<WorldMessageDto>();
            Rebuild(true);
        }

        /// <summary>
        /// Sync to the poller. The signature covers message ids, reaction counts and the open picker, so a
        /// reaction landing alone still repaints, and a quiet poll costs no layout at all.
        /// The pin check is measured BEFORE the rebuild so a shrinking room keeps its reader where they were.
        /// </summary>
        public void Set(WorldMessageDto[] messages)
        {
            messages = messages ?? Array.Empty<WorldMessageDto>();

            // The signature is built from ids, each reaction's code, count and own-mark, then the
            // open picker id; a changed message text with the same id does not alter it.
            var sb = new System.Text.StringBuilder(messages.Length * 8);
            foreach (var m in messages)
            {
                sb.Append(m.id).Append(':');
                if (m.reactions != null)
                    foreach (var r in m.reactions) sb.Append(r.code).Append(r.count).Append(r.mine ? '*' : ' ');
                sb.Append(';');
            }
            sb.Append(_pickerFor);
            var signature = sb.ToString();

            // A quiet poll with the same ids, reaction counts and open picker returns here with no
            // layout work.
            if (signature == _signature) return;
            // Measured before the rebuild: the reader counts as pinned if within 24 units of the
            // bottom, or if nothing was shown before, so a first fill lands on the newest message.
            var pinned = _last.Length == 0 || _scroll.verticalScroller.value
                         >= _scroll.verticalScroller.highValue - 24f;
            _signature = signature;
            _last = messages;
            Rebuild(pinned);
        }

        void Rebuild(bool toBottom)
        {
            // The old scroll offset is captured before clearing, since clearing resets the content
            // height.
            var keep = _scroll.verticalScroller.value;
            _scroll.Clear();
            // An empty list shows only the placeholder; the scroll fix-up below is skipped.
            if (_last.Length == 0) { _scroll.Add(_empty); return; }

            foreach (var m in _last)
            {
                // A message is marked as the viewer's own by exact account id match.
                var mine = m.accountId == _me;
                var msg = TeamUi.Div("wc-msg");
                if (mine) msg.AddToClassList("wc-msg-mine");
                if (!_rich) msg.AddToClassList(mine ? "wc-bubble-mine" : "wc-bubble");

                var head = TeamUi.Div("wc-head");
                var who = mine ? "You" : string.IsNullOrEmpty(m.name) ? "Friend" : m.name;
                if (_rich && !mine && !string.IsNullOrEmpty(m.accountId))
                {
                    // The account id is copied so the link callback keeps this message's sender.
                    var id = m.accountId;
                    head.Add(TeamUi.LinkLabel(who, () => PlayerRequested?.Invoke(id)));
                }
                else
                {
                    head.Add(TeamUi.Text(who, "wc-name", mine ? "wc-name-mine" : "wc-name-other"));
                }
                head.Add(TeamUi.Text(SocialUi.TimeOnly(m.createdAt), "wc-time"));
                msg.Add(head);

                // The quoted line belongs to the reply, so it sits above the body.
                if (_rich && m.replyTo > 0 && !string.IsNullOrEmpty(m.replyName))
                    msg.Add(TeamUi.Text(m.replyName + ": " + m.replyText, "wc-quote"));

                msg.Add(TeamUi.Text(m.text, "wc-text"));

                if (_rich)
                {
                    var bar = TeamUi.Div("wc-actions");
                    // Ids and names are copied into locals so each button's closure holds its own
                    // message rather than the loop variable.
                    var id = m.id;
                    var who2 = who;
                    bar.Add(TeamUi.Btn("REPLY", () => { SetReply(id, who2); _input.Focus(); }, "wc-act"));

                    if (m.reactions != null)
                        foreach (var r in m.reactions)
                        {
                            var code = r.code;
                            var chip = TeamUi.Btn(SocialUi.ReactionLabel(code) + " " + r.count,
                                () => ReactRequested?.Invoke(id, code), "wc-react");
                            chip.EnableInClassList("wc-react-mine", r.mine);
                            bar.Add(chip);
                        }

                    // Toggling the picker changes no message data, so the signature is wiped to
                    // force Set to rebuild with the new picker state.
                    bar.Add(TeamUi.Btn(_pickerFor == id ? "-" : "+",
                        () => { _pickerFor = _pickerFor == id ? 0 : id; _signature = ""; Set(_last); },
                        "wc-act", "wc-act-plus"));
                    msg.Add(bar);

                    if (_pickerFor == id)
                    {
                        var picker = TeamUi.Div("wc-picker");
                        foreach (var code in SocialUi.ReactionCodes)
                        {
                            var c = code;
                            // Picking closes the picker but does not repaint; the next poll that
                            // brings the new reaction count redraws it.
                            picker.Add(TeamUi.Btn(SocialUi.ReactionLabel(c),
                                () => { _pickerFor = 0; ReactRequested?.Invoke(id, c); }, "wc-react"));
                        }
                        msg.Add(picker);
                    }
                }

                _scroll.Add(msg);
            }

            // Deferred so layout has run and highValue reflects the new content; an unpinned
            // reader is restored to the old offset, capped at the new maximum when the room
            // shrank.
            _scroll.schedule.Execute(() =>
            {
                var s = _scroll.verticalScroller;
                s.value = toBottom ? s.highValue : Mathf.Min(keep, s.highValue);
            }).ExecuteLater(30);
        }
    }
}
