/*
 * Builds an email compose form with a recipient field and a FRIENDS picker beside it, a subject, a
 * multiline body, and CLEAR and SEND buttons. The recipient is held as two values: the visible
 * name text and `_toId`, which is filled only by choosing a friend or by `Prefill`. Each send
 * passes both values, plus subject and body, to `GameApi.SendMailAsync`. On success the form
 * resets and `Sent` fires. On failure `ToastRequested` carries the server's message or a fallback.
 * The picker reloads the friends list from the server every time it opens.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Net;
using EVTATRO.Client.Audio;
using Game.Contracts;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Compose a personal email. The recipient is typed by name or chosen from
    /// the player's own FRIENDS list via a picker.
    /// </summary>
    internal sealed class ComposePanel : VisualElement
    {
        private readonly GameApi _game;
        private readonly TextField _to;
        private readonly TextField _subject;
        private readonly TextField _body;
        private readonly VisualElement _picker;
        /// <summary>
        /// An empty value means no account was picked, so the request leaves the recipient to
        /// `toName` alone.
        /// </summary>
        private string _toId = "";
        /// <summary>
        /// Stays set while a send is awaiting, so that repeated SEND clicks are ignored rather than
        /// sending duplicates.
        /// </summary>
        private bool _busy;

        public event Action<string> ToastRequested;
        public event Action Sent;

        public ComposePanel(GameApi game)
        {
            _game = game;
            AddToClassList("inb-body");

            var card = TeamUi.Div("card", "cp-card");
            card.Add(TeamUi.Text("NEW EMAIL", "card-label"));
            card.Add(TeamUi.Text("Send a personal email to another player. Blocked players cannot send or receive emails.", "hint", "cp-hint"));

            _to = TeamUi.Field(card, "TO  (PLAYER NAME OR USERNAME)", "e.g. Jordan Lee", 40);
            _to.RegisterValueChangedCallback(e => { _toId = ""; }); // typing clears the picked friend (the name is sent instead)
            // Restructure: the recipient field gets a FRIENDS button beside it.
            int toPos = card.IndexOf(_to);
            // `TeamUi.Field` has already added the field to the card, so it is lifted out and
            // wrapped in a row at its old index, keeping it above the subject.
            card.Remove(_to);
            var toRow = TeamUi.Div("cp-to-row");
            toRow.Add(_to);
            toRow.Add(TeamUi.Btn("FRIENDS", () => TogglePickerAsync(), "btn-ghost", "btn-sm", "cp-pick"));
            card.Insert(toPos, toRow);

            // Friends picker panel (hidden until toggled).
            _picker = TeamUi.Div("cp-picker");
            _picker.style.display = DisplayStyle.None;
            // Inserted at `toPos + 1` so the picker opens directly below the recipient row.
            card.Insert(toPos + 1, _picker);

            _subject = TeamUi.Field(card, "SUBJECT", "What is this about?", 80);
            card.Add(TeamUi.Text("MESSAGE", "field-label"));
            _body = new TextField { multiline = true, maxLength = 1500 };
            _body.AddToClassList("field");
            _body.AddToClassList("cp-body");
            card.Add(_body);

            var actions = TeamUi.Div("cp-actions");
            actions.Add(TeamUi.Btn("CLEAR", Reset, "btn-ghost", "btn-sm"));
            actions.Add(TeamUi.Btn("SEND EMAIL", () => SendAsync(), "btn-primary", "btn-sm"));
            card.Add(actions);

            Add(card);
        }

        private async Awaitable TogglePickerAsync()
        {
            // A second press while the picker is open only closes it, without fetching friends
            // again.
            if (_picker.style.display == DisplayStyle.Flex) { _picker.style.display = DisplayStyle.None; return; }
            AudioManager.Play(Sfx.UiClick, 0.6f);
            _picker.Clear();
            _picker.Add(TeamUi.Text("Loading your friends...", "hint"));
            // The picker is made visible before the await so that the loading hint shows during
            // the request.
            _picker.style.display = DisplayStyle.Flex;
            var fr = await _game.GetFriendsAsync();
            // This clears the loading hint before the result, error or empty message is added.
            _picker.Clear();
            // A failed call, missing data or a null friends array all produce the same error hint.
            if (!fr.Ok || fr.Data?.friends == null) { _picker.Add(TeamUi.Text("Could not load your friends.", "hint")); return; }
            if (fr.Data.friends.Length == 0)
            {
                _picker.Add(TeamUi.Text("No friends yet. Open a player profile and press ADD FRIEND.", "hint", "fr-hint"));
                return;
            }
            _picker.Add(TeamUi.Text("PICK A FRIEND  " + fr.Data.friends.Length, "fr-section"));
            var scroll = TeamUi.Scroll("cp-pick-scroll");
            foreach (var f in fr.Data.friends)
            {
                string id = f.accountId, nm = f.name;
                var row = TeamUi.Div("fr-row", "fr-row-click");
                // Marks the friend whose account id is currently picked, so reopening the picker
                // shows the current choice.
                row.EnableInClassList("fr-row-on", id == _toId);
                row.Add(TeamUi.Text(SocialUi.Initial(f.name), "fr-avatar"));
                var col = TeamUi.Div("fr-col");
                col.Add(TeamUi.Text(f.name, "fr-name"));
                // For example, position "ST", overall 82 and team "Reds" give "ST  |  OVR 82  |
                // Reds". With no position this becomes "  |  Reds", and with neither value it is
                // an empty line.
                string sub = (string.IsNullOrEmpty(f.position) ? "" : f.position + "  |  OVR " + f.overall) + (string.IsNullOrEmpty(f.teamName) ? "" : "  |  " + f.teamName);
                col.Add(TeamUi.Text(sub, "fr-sub"));
                row.Add(col);
                // `id` and `nm` are per-iteration locals, so each row's click picks its own
                // friend.
                row.RegisterCallback<ClickEvent>(ce => Choose(id, nm));
                scroll.Add(row);
            }
            _picker.Add(scroll);
        }

        private void Choose(string id, string name)
        {
            AudioManager.Play(Sfx.UiClick, 0.7f);
            _toId = id;
            // `SetValueWithoutNotify` skips the change callback, which would otherwise clear the
            // `_toId` just set.
            _to.SetValueWithoutNotify(name);
            _picker.style.display = DisplayStyle.None;
        }

        /// <summary>Prefill the recipient (account id + name) and an optional subject.</summary>
        public void Prefill(string accountId, string name, string subject = "")
        {
            _picker.style.display = DisplayStyle.None;
            // A null id or name becomes empty, which leaves the recipient to be resolved by the
            // typed name.
            _toId = accountId ?? "";
            _to.SetValueWithoutNotify(name ?? "");
            // An empty subject keeps whatever subject is already typed, while the body is always
            // cleared.
            if (!string.IsNullOrEmpty(subject)) _subject.value = subject;
            _body.value = "";
        }

        private void Reset()
        {
            _picker.style.display = DisplayStyle.None;
            _toId = "";
            _to.SetValueWithoutNotify("");
            _subject.value = "";
            _body.value = "";
        }

        private async Awaitable SendAsync()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // The request carries both the picked id (possibly empty) and the current text of
                // the To field.
                var r = await _game.SendMailAsync(new SendMailRequest { toAccountId = _toId, toName = _to.value, subject = _subject.value, body = _body.value });
                if (!r.Ok)
                {
                    ToastRequested?.Invoke(string.IsNullOrEmpty(r.ErrorMessage) ? "Could not send the email." : r.ErrorMessage);
                    AudioManager.Play(Sfx.UiError, 0.7f);
                    return;
                }
                AudioManager.Play(Sfx.UiSuccess, 0.8f);
                ToastRequested?.Invoke("Email sent.");
                // The form is reset before `Sent` fires, so handlers of that event find an empty
                // form.
                Reset();
                Sent?.Invoke();
            }
            finally { _busy = false; }
        }
    }
}
