/*
 * The server-calling half of the team screen. Each method asks the game client for data or an
 * action and, on success, passes the reply to shared handlers such as ApplyStateAsync, ApplyChat,
 * PushPage or RenderDirectory. The directory, chat and state loaders guard against re-entry with
 * busy flags that are reset in finally, so a refresh started while another is running is dropped
 * rather than queued. Page loads use a token counter instead, so a reply that arrives late is
 * ignored. Most failures appear as a toast or as inline text, and the loaders swallow exceptions.
 */
using System;
using System.Linq;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>The Team Manager's home: no team → a directory of teams + "create"; own team → a hub for
    /// arranging the lineup and bench.</summary>
    public sealed partial class TeamScreen
    {
        /// <summary>
        /// None is the state before any team view is chosen, and LoadMyStateAsync shows its load
        /// error only in this state.
        /// </summary>
        private enum Mode { None, Browse, Create, Hub }

        private struct Counts { public int Gk, Def, Mid, Fwd; }

        private async Awaitable LoadTeamPageAsync(string teamId)
        {
            // Incrementing the token invalidates any earlier load still waiting. For example,
            // opening team A gives token 1 and opening team B gives token 2, so A's reply is
            // compared with 2 and dropped.
            int token = ++_openToken;
            var r = await _game.GetPublicTeamAsync(teamId);
            if (token != _openToken) return; // the screen moved on
            if (!r.Ok) { Toast(r.ErrorMessage); FireReturn(); return; }
            PushPage(BuildTeamPage(r.Data));
        }

        // ---- the club directory ----

        private async Awaitable LoadTeamsAsync()
        {
            // The load is skipped until the directory UI exists, and while a fetch is running, so
            // a second call during a fetch does nothing.
            if (!_teamsBuilt || _dirBusy) return;
            _dirBusy = true;
            try
            {
                var r = await _game.GetTeamsAsync("", "ALL", _dirSort, 100);
                _dirTotal = r.Ok ? r.Data.total : 0;
                if (!r.Ok) { _dirSub.text = "Could not load the teams."; return; }
                // A null list becomes empty, and the manager's own team is filtered out, so
                // _dirTotal comes from the server and may exceed the number of teams shown.
                _dirTeams = (r.Data.teams ?? Array.Empty<TeamListItemDto>()).Where(t => !t.isMine).ToArray();
                RenderDirectory();
            }
            catch (Exception) { /* best-effort */ }
            finally { _dirBusy = false; }
        }

        // ---- the group chat ----

        private async Awaitable LoadChatAsync()
        {
            if (_chatBusy) return;
            _chatBusy = true;
            try
            {
                var r = await _game.GetChatAsync();
                if (r.Ok) ApplyChat(r.Data, false);
            }
            catch (Exception) { /* best-effort: roll on */ }
            finally { _chatBusy = false; }
        }

        private async Awaitable SendChatAsync(string text, string emote)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 && string.IsNullOrEmpty(emote)) return;
            // The reply target is captured before SetReply clears it, so the message still carries
            // it.
            string replyTo = _replyTo;
            // The input is cleared before the request; on failure the trimmed text is put back.
            _chatInput.SetValueWithoutNotify("");
            SetReply(null, null);
            var r = await _game.SendChatAsync(text, emote, replyTo);
            if (!r.Ok) { Toast(r.ErrorMessage); _chatInput.SetValueWithoutNotify(text); return; }
            ApplyChat(r.Data, true);
        }

        private async Awaitable ReactAsync(string messageId, string emote)
        {
            var r = await _game.ReactAsync(messageId, emote);
            if (!r.Ok) { Toast(r.ErrorMessage); return; }
            ApplyChat(r.Data, false);
        }

        /// <summary>Pulls the manager's own team state afresh.</summary>
        private async Awaitable LoadMyStateAsync()
        {
            if (_loading) return;
            _loading = true;
            try
            {
                var r = await _game.GetTeamStateAsync();
                // The error is shown only when no view is active yet. Otherwise the current view
                // stays as it is and the failure passes silently.
                if (!r.Ok) { if (_mode == Mode.None) ShowMessage(r.ErrorMessage ?? "Could not load the team."); return; }
                await ApplyStateAsync(r.Data);
            }
            catch (Exception) { /* best-effort: roll on */ }
            finally { _loading = false; }
        }

        private async Awaitable SaveLineupAsync()
        {
            string problem = LineupProblem();
            if (problem != null) { Toast(problem); return; }
            // Positions are clamped in place to the range 2 to 98, so x = 101 becomes 98. The
            // local slots and the request therefore agree.
            foreach (LineupSlotDto s in _starters)
            {
                s.x = Mathf.Clamp(s.x, 2f, 98f);
                s.y = Mathf.Clamp(s.y, 2f, 98f);
            }
            _lnSave.SetEnabled(false);
            // The request sends fresh copies that carry only accountId, x and y.
            var r = await _game.SaveLineupAsync(
                _starters.Select(s => new LineupSlotDto { accountId = s.accountId, x = s.x, y = s.y }).ToArray(), _subs.ToArray());
            // On failure _lineupDirty stays set and the requirements are drawn again.
            if (!r.Ok) { Toast(r.ErrorMessage); AudioManager.Play(Sfx.UiError); RenderRequirements(); return; }
            _lineupDirty = false;
            Toast("Lineup saved.");
            AudioManager.Play(Sfx.UiSuccess);
            await ApplyStateAsync(r.Data);
        }

        private async Awaitable SetTacticAsync(string key)
        {
            var r = await _game.SetTacticAsync(key);
            // The server error "locked" gets its own message.
            if (!r.Ok) { Toast(r.ErrorCode == "locked" ? "Tactic locked. Contact moderator if you need to change it." : r.ErrorMessage); return; }
            AudioManager.Play(Sfx.UiSuccess);
            Toast("Tactic updated.");
            await ApplyStateAsync(r.Data);
        }

        private async Awaitable SetViceCaptainAsync(string accountId)
        {
            var r = await _game.SetViceCaptainAsync(accountId);
            if (!r.Ok) { Toast(r.ErrorMessage); return; }
            // A null or empty accountId means the vice-captain was removed.
            Toast(string.IsNullOrEmpty(accountId) ? "Vice-captain removed." : "Vice-captain appointed.");
            await ApplyStateAsync(r.Data);
            // LoadActivityAsync is not awaited, so the inbox event fires without waiting for the
            // activity load.
            LoadActivityAsync();
            InboxMayHaveChanged?.Invoke();
        }

        private async Awaitable CreateTeamAsync()
        {
            _crError.text = "";
            string name = (_crName.value ?? "").Trim();
            string shortName = (_crShort.value ?? "").Trim();
            // Both lengths are checked after trimming; "ab " counts as 2 characters and is
            // rejected.
            if (name.Length < 3) { _crError.text = "Team name needs at least 3 characters."; return; }
            if (shortName.Length != 3) { _crError.text = "The nickname must be exactly 3 letters."; return; }
            _crSubmit.SetEnabled(false);
            var r = await _game.CreateTeamAsync(new CreateTeamRequest
            {
                name = name, shortName = shortName, description = _crDesc.value ?? "", motto = _crMotto.value ?? "",
                league = _crLeague
            });
            // The button is enabled again before the result is checked, so the user can retry
            // after a failure.
            _crSubmit.SetEnabled(true);
            if (!r.Ok) { _crError.text = r.ErrorMessage ?? "Could not create the team."; return; }
            Toast("Team created. You are the captain.");
            _mode = Mode.None;
            await ApplyStateAsync(r.Data);
        }
    }
}
