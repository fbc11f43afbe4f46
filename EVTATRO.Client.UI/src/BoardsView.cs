/*
 * Builds a stat board from a set of rank boards, with a large ranked list and a category switcher
 * beside it. Set stores the boards and the teams flag, keeps or resets the selected key, then
 * calls Render. Render clears both cards and rebuilds them from that shared state. Until Set is
 * called, both cards stay empty.
 */
using System;
using System.Linq;
using Game.Contracts;
using EVTATRO.Client.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
	/// <summary>
	/// A stat board: one list (big, in two columns) with a category switcher. Switching
	/// categories redraws the board in place.
	/// </summary>
	internal sealed class BoardsView : VisualElement
	{
		/// <summary>
		/// Raised with a row's id, but only when the view is clickable and that row has a non-empty
		/// id.
		/// </summary>
		public event Action<string> RowClicked;

		readonly VisualElement _main;
		readonly VisualElement _cats;
		RankBoardDto[] _boards = Array.Empty<RankBoardDto>();
		/// <summary>
		/// Key of the shown board; it is empty when there are no boards.
		/// </summary>
		string _key = "";
		bool _teams;
		readonly bool _clickable;

		public BoardsView(bool clickable = true)
		{
			_clickable = clickable;
			AddToClassList("rk-body");
			_main = TeamUi.Div("card", "rk-main");
			_cats = TeamUi.Div("card", "rk-leaders");
			Add(_main);
			Add(_cats);
		}

		public void Set(RankBoardDto[] boards, bool teams)
		{
			_boards = boards ?? Array.Empty<RankBoardDto>();
			_teams = teams;
			// keep the current category when a refresh still has it, otherwise pick the first
			if (_boards.All(b => b.key != _key))
				_key = _boards.Length > 0 ? _boards[0].key : "";
			Render();
		}

		void Render()
		{
			_main.Clear();
			_cats.Clear();
			// A key that matches no board shows only the hint, and the switcher stays empty too.
			var cur = _boards.FirstOrDefault(b => b.key == _key);
			if (cur == null)
			{
				_main.Add(TeamUi.Text("Nothing to show yet. Statistics appear when matches are played.", "hint"));
				return;
			}

			// ---- the big list ----
			_main.Add(TeamUi.Text(cur.title, "card-label", "rk-title"));
			// A single space keeps the note line present even when there is no note.
			_main.Add(TeamUi.Text(string.IsNullOrEmpty(cur.note) ? " " : cur.note, "rk-note"));
			if (cur.rows.Length == 0)
			{
				_main.Add(TeamUi.Text("Nobody is on this list yet.", "hint", "rk-empty"));
			}
			else
			{
				var cols = TeamUi.Div("rk-cols");
				var c1 = TeamUi.Div("rk-col");
				var c2 = TeamUi.Div("rk-col");
				for (int i = 0; i < cur.rows.Length; i++)
					(i < 8 ? c1 : c2).Add(Row(cur.rows[i]));
				cols.Add(c1); cols.Add(c2);
				_main.Add(cols);
			}

			// ---- the category switcher ----
			_cats.Add(TeamUi.Text("CATEGORIES", "card-label"));
			foreach (var b in _boards)
			{
				// The key is copied so that each button's handler captures its own board.
				string key = b.key;
				var btn = TeamUi.Div("rk-cat");
				btn.EnableInClassList("rk-cat-on", key == _key);
				btn.Add(TeamUi.Text(b.title, "rk-cat-title"));
				var lead = b.rows.Length > 0 ? b.rows[0] : null;
				btn.Add(TeamUi.Text(lead != null ? lead.name + "  -  " + lead.value : "no entries", "rk-cat-leader"));
				// A click changes the shared key and rebuilds everything, including these buttons.
				btn.RegisterCallback<ClickEvent>(ce => { AudioManager.Play(Sfx.UiTab, 0.7f); _key = key; Render(); });
				_cats.Add(btn);
			}
		}

		VisualElement Row(RankRowDto r)
		{
			var row = TeamUi.Div("rk-row");
			if (r.rank <= 3) row.AddToClassList("rk-top");
			// Ranks 1 to 3 get rk-r1 to rk-r3, and every rank from 4 up shares rk-r4, so rank 9
			// gets rk-r4.
			row.AddToClassList("rk-r" + Mathf.Min(r.rank, 4));
			row.Add(TeamUi.Text(r.rank.ToString(), "rk-rank"));
			row.Add(SeasonUi.Crest(r.shortName, r.color1, r.color2, 0, "rk-crest"));
			var mid = TeamUi.Div("rk-mid");
			mid.Add(TeamUi.Text(r.name, "rk-name"));
			string tag = r.sub;
			// Player boards put the position before the sub text, while team boards show the sub
			// text alone.
			if (!_teams && !string.IsNullOrEmpty(r.position)) tag = r.position + "  |  " + tag;
			mid.Add(TeamUi.Text(tag, "rk-sub"));
			row.Add(mid);
			row.Add(TeamUi.Text(r.value, "rk-value"));
			string id = r.id;
			if (_clickable && !string.IsNullOrEmpty(id))
			{
				row.RegisterCallback<ClickEvent>(ce => { AudioManager.Play(Sfx.UiClick, 0.7f); RowClicked?.Invoke(id); });
			}
			return row;
		}
	}
}
