/*
 * Builds the player selection page from one PlayersDto and reports choices through two events:
 * PlaySlot when a card's button is pressed, LogoutRequested from the top bar. The constructor
 * clears the given root and rebuilds everything, so each call replaces any earlier page. Card
 * turns one slot into a card whose look, text and button depend on its state string. Once built,
 * scheduled callbacks drop the header and cards in one after another, and a repeating timer
 * toggles a pulse class on every breathing element under the root.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using EVTATRO.Client.Audio;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>Choose your player: one card per player slot.</summary>
    public sealed class PlayerSelectScreen
    {
        /// <summary>Slot to play (empty slot = create a player in it).</summary>
        public event Action<int> PlaySlot;
        public event Action LogoutRequested;

        public PlayerSelectScreen(VisualElement root, PlayersDto players, string accountName)
        {
            // Everything below is added from scratch, so anything already under root is discarded
            // first.
            root.Clear();
            var page = TeamUi.Div("pl-page");
            root.Add(page);

            var top = TeamUi.Div("pl-top", "pl-in");
            var titles = TeamUi.Div("pl-titles");
            titles.Add(TeamUi.Text("CHOOSE YOUR PLAYER", "pl-title"));
            titles.Add(TeamUi.Div("pl-title-line"));
            titles.Add(TeamUi.Text(accountName.ToUpperInvariant(), "pl-sub"));
            top.Add(titles);
            var right = TeamUi.Div("pl-top-right");
            var kits = TeamUi.Div("pl-kits");
            kits.Add(TeamUi.Text("PLAYER KITS", "pl-kits-label"));
            // One pip per possible kit; pips past kitsBought get no state class. With kitLimit 3,
            // kitsBought 2 and kitsAvailable 1, the threshold is 2 - 1 = 1, so pip 0 is on
            // (spent), pip 1 is ready and pip 2 stays plain.
            for (int i = 0; i < players.kitLimit; i++)
            {
                var pip = TeamUi.Div("pl-pip");
                if (i < players.kitsBought)
                    pip.AddToClassList(i < players.kitsBought - players.kitsAvailable ? "pl-pip-on" : "pl-pip-ready");
                kits.Add(pip);
            }
            right.Add(kits);
            right.Add(TeamUi.Btn("LOG OUT",
                () => LogoutRequested?.Invoke(), "btn-ghost", "pl-logout"));
            top.Add(right);
            page.Add(top);

            var row = TeamUi.Div("pl-row");
            // The cards are kept in slot order so the entrance timing below can stagger them by
            // index.
            var cards = new List<VisualElement>();
            foreach (var s in players.slots)
            {
                var card = Card(s, players);
                cards.Add(card);
                row.Add(card);
            }
            page.Add(row);

            page.Add(TeamUi.Text(
                "Every player has his own career, coins, team and mail. Only Player Kits belong to the whole account: buy them in the store with any player to open the second and third place.",
                "pl-note"));

            // Entrance motion: each place drops in one after the other with a soft tap.
            top.schedule.Execute(() => top.RemoveFromClassList("pl-in")).ExecuteLater(40);
            // Card i is revealed at 160 + 140 * i ms, so three cards appear at 160, 300 and 440
            // ms, after the header at 40 ms, each with a quiet tab sound.
            for (int i = 0; i < cards.Count; i++)
            {
                // A fresh local per iteration, so each scheduled callback reveals its own card and
                // not the last one.
                var el = cards[i];
                el.schedule.Execute(() =>
                {
                    el.RemoveFromClassList("pl-in");
                    AudioManager.Play(Sfx.UiTab, 0.35f);
                }).ExecuteLater(160 + 140 * i);
            }
            // Places that are not locked breathe; locked places stay still.
            bool breath = false;
            // The flag is shared by all ticks and flips every 1400 ms. The query runs on every
            // tick, so it reaches every element under root that has the breathe class: the glow on
            // each unlocked card and the plus on empty ones.
            root.schedule.Execute(() =>
            {
                breath = !breath;
                foreach (var el in root.Query<VisualElement>(className: "pl-breathe").ToList())
                    el.EnableInClassList("pl-pulse", breath);
            }).Every(1400).StartingIn(300);
        }

        /// <summary>
        /// Builds one card. Only the state "player" counts as occupied and only "locked" as locked;
        /// any other value, such as "pending", is treated as an empty place that can be created.
        /// </summary>
        private VisualElement Card(PlayerSlotDto s, PlayersDto players)
        {
            bool occupied = s.state == "player";
            bool locked = s.state == "locked";

            var card = TeamUi.Div("pl-card", "pl-in");
            if (locked) card.AddToClassList("pl-locked");
            else card.AddToClassList("pl-card-live");
            if (!occupied) card.AddToClassList("pl-empty");
            // Highlights the slot the account last used, whatever its state.
            if (s.slot == players.activeSlot) card.AddToClassList("pl-active");

            card.Add(TeamUi.Div("pl-band"));
            var stage = TeamUi.Div("pl-stage");
            if (!locked)
            {
                var glow = TeamUi.Div("pl-glow", "pl-breathe");
                stage.Add(glow);
            }
            stage.Add(TeamUi.Div("pl-floor"));
            if (occupied)
            {
                // The avatar is stretched over the whole stage and ignores pointer input, so it
                // only decorates the card.
                var av = new AvatarView { ShowBall = false, ShowHud = false, pickingMode = PickingMode.Ignore };
                av.style.position = Position.Absolute;
                av.style.left = av.style.right = av.style.top = av.style.bottom = 0;
                av.SetLook(s.look);
                av.SetAppearance(s.gender == "female", s.skinTone, s.eyeColor,
                    s.hairStyle, s.hairColor);
                stage.Add(av);

                var ovr = TeamUi.Div("pl-ovr");
                ovr.Add(TeamUi.Text(s.overall.ToString(), "pl-ovr-num"));
                ovr.Add(TeamUi.Text("OVR", "pl-ovr-key"));
                stage.Add(ovr);
            }
            else if (locked)
            {
                stage.Add(TeamUi.Div("pl-lock-loop"));
                stage.Add(TeamUi.Div("pl-lock-icon"));
                stage.Add(TeamUi.Text("LOCKED", "pl-lock"));
            }
            else
            {
                stage.Add(TeamUi.Text("+", "pl-plus", "pl-breathe"));
            }
            stage.Add(TeamUi.Text("PLAYER " + s.slot, "pl-slot"));
            card.Add(stage);

            var info = TeamUi.Div("pl-info");
            if (occupied)
            {
                info.Add(TeamUi.Text(s.name, "pl-name"));
                info.Add(TeamUi.Text(string.IsNullOrEmpty(s.teamName) ? "NO TEAM" : s.teamName.ToUpperInvariant(), "pl-team"));
                var chips = TeamUi.Div("pl-chips");
                chips.Add(TeamUi.Chip2(s.position, true));
                chips.Add(TeamUi.Chip2(s.nationality, false));
                chips.Add(TeamUi.Chip2("AGE " + s.age, false));
                info.Add(chips);
            }
            else if (locked)
            {
                info.Add(TeamUi.Text("LOCKED PLACE", "pl-name"));
                info.Add(TeamUi.Text("Buy a Player Kit in the store with any of your players to open this place.", "pl-hint"));
            }
            else
            {
                // Empty places are labelled by state: "pending" reads as not created yet, anything
                // else as empty.
                info.Add(TeamUi.Text(s.state == "pending" ? "NOT CREATED YET" : "EMPTY PLACE", "pl-name"));
                // Slot 1 gets the first-career hint; other empty slots state that creating uses a
                // Player Kit.
                info.Add(TeamUi.Text(s.slot == 1
                    ? "Create your first player and start your career."
                    : "Uses one Player Kit to create a new player.", "pl-hint"));
            }
            card.Add(info);

            int slot = s.slot;
            // PLAY and CREATE both raise PlaySlot with the slot number, so the receiver decides
            // from the slot whether to play or to create. The locked button is drawn but disabled,
            // so it never fires.
            var play = TeamUi.Btn(occupied ? "PLAY" : locked ? "LOCKED" : "CREATE",
                () =>
                {
                    AudioManager.Play(Sfx.UiClick, 0.8f);
                    PlaySlot?.Invoke(slot);
                }, locked ? "btn-ghost" : "btn-primary", "pl-btn");
            play.SetEnabled(!locked);
            card.Add(play);
            return card;
        }
    }
}
