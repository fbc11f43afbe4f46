/*
 * Runs the team screen's server calls for join requests, jersey numbers, leaving, activity,
 * fixtures, league availability and member profiles. Each method awaits one call on _game. Most
 * failures show a toast, and successes either hand the returned state to ApplyStateAsync or render
 * the returned list into a section that has already been built. Busy flags, the _mode check and
 * the _openToken counter keep loads from overlapping and drop results that arrive after the screen
 * has moved on.
 */
using System;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    public sealed partial class TeamScreen
    {
        // ========================================================
        // Join requests (player side): cancel, send, leave.
        // ========================================================
        private async Awaitable CancelRequestAsync(string teamId)
        {
            var result = await _game.CancelJoinAsync(teamId);
            if (!result.Ok) { Toast(result.ErrorMessage); return; }
            Toast("Request cancelled.");
            await ApplyStateAsync(result.Data);
        }

        private async Awaitable SaveJerseyAsync(string id, TextField field, int before, string text)
        {
            // Empty or whitespace text leaves number at 0, which passes the range check.
            // Unparsable text becomes -1 and fails it, so "abc" and "120" are both rejected.
            var number = 0;
            if (!string.IsNullOrWhiteSpace(text) && !int.TryParse(text.Trim(), out number))
                number = -1;
            if (number < 0 || number > 99)
            {
                Toast("Jersey numbers go from 1 to 99.");
                // Restores the previous value without raising a change event, so the revert does
                // not trigger another save. A previous value of 0 shows as an empty field.
                field.SetValueWithoutNotify(before > 0 ? before.ToString() : "");
                return;
            }
            // An unchanged number sends no request.
            if (number == before) return;
            var result = await _game.SetJerseyAsync(id, number);
            if (!result.Ok)
            {
                Toast(result.ErrorMessage);
                field.SetValueWithoutNotify(before > 0 ? before.ToString() : "");
                return;
            }
            _lnMembersSignature = "";
            await ApplyStateAsync(result.Data);
        }

        // ========================================================
        // Join requests (staff side).
        // ========================================================
        private async Awaitable DecideRequestAsync(string requestId, bool accept)
        {
            var result = await _game.DecideRequestAsync(requestId, accept);
            if (!result.Ok)
            {
                Toast(result.ErrorMessage);
                // On failure the request list is reloaded, so the staff view matches the server
                // again.
                await LoadRequestsAsync();
                return;
            }
            Toast(accept ? "Player accepted. They were notified by mail." : "Request rejected. The player was notified by mail.");
            // A null request array renders as an empty list.
            RenderRequests(result.Data.requests ?? Array.Empty<JoinRequestDto>());
            InboxMayHaveChanged?.Invoke();
            await RefreshAsync();
        }

        private async Awaitable JoinTeamAsync(string teamId)
        {
            var result = await _game.JoinTeamAsync(teamId, "");
            if (!result.Ok)
            {
                Toast(result.ErrorMessage);
                await RefreshAsync();
                return;
            }
            Toast("Request sent. The captain will be notified.");
            await ApplyStateAsync(result.Data);
        }

        private async Awaitable LeaveTeamAsync()
        {
            // The button is disabled during the request so repeated clicks send only one leave.
            _leaveButton?.SetEnabled(false);
            var result = await _game.LeaveTeamAsync();
            // The button is re-enabled whether or not the leave succeeded.
            _leaveButton?.SetEnabled(true);
            if (!result.Ok) { Toast(result.ErrorMessage); return; }
            Toast("You left the team.");
            // The mode is reset before the new state is applied.
            _mode = Mode.None;
            await ApplyStateAsync(result.Data);
        }

        // ========================================================
        // Activity, fixtures, leagues.
        // ========================================================
        private async Awaitable LoadActivityAsync()
        {
            // Skips the call when the details section is not built or a load is already running.
            // The finally block clears the flag even when the call throws. A failed result leaves
            // the current list untouched.
            if (!_detailsBuilt || _activityBusy) return;
            _activityBusy = true;
            try
            {
                var result = await _game.GetTeamActivityAsync();
                if (result.Ok) RenderActivity(result.Data.items ?? Array.Empty<TeamActivityDto>());
            }
            catch (Exception) { }
            finally { _activityBusy = false; }
        }

        private async Awaitable LoadFixturesAsync()
        {
            var result = await _game.GetFixturesAsync();
            // A failed load keeps the fixtures shown and says why under UPCOMING.
            if (!result.Ok)
            {
                // The previous _fixtures array is kept, so only the UPCOMING text changes, and
                // only if the calendar exists.
                if (_calendarBuilt) { _calUpcoming.Clear(); _calUpcoming.Add(TeamUi.Text(result.ErrorMessage, "hint")); }
                return;
            }
            // The fixtures are stored even when the calendar is not built yet.
            _fixtures = result.Data.fixtures ?? Array.Empty<FixtureDto>();
            if (_calendarBuilt) RenderCalendar();
        }

        private async Awaitable RefreshLeagueAvailabilityAsync()
        {
            var result = await _game.GetSeasonLeaguesAsync();
            // The create page may have been left while the request was in flight; its grid is then
            // no longer shown and is not touched.
            if (!result.Ok || result.Data?.leagues == null || _crLeagueGrid == null || _mode != Mode.Create) return;
            // If leagues A and B have 0 and 3 free slots, anyFree is true: A is disabled with a
            // tooltip, and B is labelled "B  -  3 free".
            var anyFree = result.Data.leagues.Any(l => l.freeTier4 > 0);
            foreach (var btn in _crLeagueGrid.Children().OfType<Button>())
            {
                // Buttons are matched to leagues by their userData key. Buttons with no key or no
                // matching league are left as they are.
                var key = btn.userData as string;
                if (string.IsNullOrEmpty(key)) continue;
                var league = result.Data.leagues.FirstOrDefault(x => x.key == key);
                if (league == null) continue;
                var nameLabel = btn.Q<Label>("lg-name");
                if (nameLabel != null)
                    nameLabel.text = league.display + "  -  " + (league.freeTier4 > 0 ? league.freeTier4 + " free" : "FULL");
                // When no league has free slots, anyFree is false, so no button is disabled. Every
                // label reads FULL and the error below explains it.
                var full = league.freeTier4 <= 0 && anyFree;
                btn.SetEnabled(!full);
                btn.tooltip = full ? "This league is full in Tier IV. Choose another league." : "";
            }
            if (!anyFree && _crError != null)
                _crError.text = "Every league is full in Tier IV: your team will start without a league.";
        }

        // ========================================================
        // Member profile.
        // ========================================================
        private async Awaitable ShowProfileAsync(string accountId)
        {
            // A profile that is already open is not fetched again.
            if (_profileModal != null && _profileId == accountId) return;
            // Every call bumps the token. If A is opened (token 1) and then B (token 2), A's late
            // reply fails the check and is dropped.
            var token = ++_openToken;
            var result = await _game.GetPlayerProfileAsync(accountId);
            if (token != _openToken) return;
            if (!result.Ok)
            {
                Toast(result.ErrorMessage);
                FireReturn();
                return;
            }
            // A reply for a different account is ignored.
            if (result.Data.accountId != accountId) return;
            ShowProfile(result.Data);
        }

        private async Awaitable LoadRequestsAsync()
        {
            // Only staff load requests, and only once the section is built and no load is running.
            if (!_requestsBuilt || _reqBusy || !IsStaff) return;
            _reqBusy = true;
            try
            {
                var result = await _game.GetTeamRequestsAsync();
                if (result.Ok) RenderRequests(result.Data.requests ?? Array.Empty<JoinRequestDto>());
            }
            catch (Exception) { }
            finally { _reqBusy = false; }
        }
    }
}
