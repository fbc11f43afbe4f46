/*
 * Runs a five-page character creation wizard over a prebuilt UI Toolkit tree. The constructor
 * restores a server draft into _d, wires each page's controls to change _d, then pushes _d back
 * into the widgets and opens the saved page. Each edit goes through Touch, which debounces an
 * auto-save of a JSON copy of _d and refreshes the Next button's blocked look. TryGoTo validates
 * every earlier page and stops at the first that fails, while GoTo swaps page classes for the
 * slide and saves at once. Trait descriptions load asynchronously and, once present, adjust the
 * previewed stats; submitting revalidates, sends a trimmed copy and raises Completed after a
 * success overlay.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Net;
using Game.Contracts;
using Game.Core;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The character creation wizard.
    ///   1. Player Information   (identity, gender, age, nationality, look)
    ///   2. Physical Identity    (height, weight - the body type falls out of BMI)
    ///   3. Position on the Pitch (the pitch map, with a stats + radar preview)
    ///   4. Football Identity     (background, personality, playstyle)
    ///   5. Overview
    /// </summary>
    public sealed class CharacterCreateScreen
    {
        /// <summary>
        /// Pages 0-3 are validated input pages and page 4 is the overview. The page arrays, the
        /// progress bar and the NEXT/CREATE PLAYER switch all size themselves from this count.
        /// </summary>
        private const int StepCount = 5;

        private readonly VisualElement _root;
        private readonly GameApi _game;
        private readonly AccountDto _account;
        private readonly GameDataDto _data;

        // the authored draft restored from the server (null when fresh / the call failed)
        private readonly DraftDto _serverDraft;
        /// <summary>
        /// Widgets write into this draft and every refresh reads from it. Only LoadDraft replaces
        /// it wholesale.
        /// </summary>
        private CreateCharacterRequest _d;   // the draft being built
        /// <summary>
        /// Index of the visible page. LoadDraft clamps it to 0..StepCount-1, and callers pass only
        /// targets in that range.
        /// </summary>
        private int _step;
        /// <summary>
        /// True while a create request is in flight. TryGoTo, OnNext and the Back handler do
        /// nothing while it is set.
        /// </summary>
        private bool _submitting;
        /// <summary>
        /// Stays false until a navigation or submit fails validation. From then on, field errors
        /// refresh live as the player types.
        /// </summary>
        private bool _showErrors;
        private bool _hairTouched;             // has the player chosen a hair style himself

        // chrome
        private VisualElement _progress;
        private Button _back, _next;
        private Label _message;
        /// <summary>
        /// Shows the auto-save status. Touch sets it to a saving text, and PersistDraftAsync
        /// overwrites it when the server answers.
        /// </summary>
        private Label _saveNote;
        private VisualElement _success;
        /// <summary>
        /// Indexed by step number and filled from elements named step-0..step-4 and page-0..page-4
        /// in BuildChrome.
        /// </summary>
        private readonly Button[] _stepButtons = new Button[StepCount];
        private readonly VisualElement[] _pages = new VisualElement[StepCount];

        // step 0: player information
        private TextField _name, _nick;
        private Label _eName, _eNick, _eNation;
        private Label _ageValue;
        private Button _male, _female;
        private NationPicker _nation;
        private AvatarView _avatar0, _avatar1, _avatar4;
        private AvatarView _genderMale, _genderFemale;
        private VisualElement _ageHost, _hairStyleHost;
        private LookPanel _lookPanel;
        private bool _hairStylesFemale;
        /// <summary>
        /// Swatch buttons are stored in palette order, so a list index equals the stored appearance
        /// index.
        /// </summary>
        private readonly List<Button> _skinSw = new(), _eyeSw = new(), _hairColSw = new();

        // step 1: physical identity
        private SliderInt _height, _weight;
        private Label _heightValue, _weightValue, _bmiNote, _bodyCaption;
        /// <summary>
        /// One badge per height type, in the order Short, Normal, Tall.
        /// </summary>
        private readonly Label[] _heightBadges = new Label[3];
        /// <summary>
        /// Weight badges in the order Slim, Average, Athletic, Stocky, matched by name against
        /// CharacterRules.WeightType.
        /// </summary>
        private readonly Label[] _weightBadges = new Label[4];
        /// <summary>
        /// Keyed by the foot value stored in the draft: right, left or both.
        /// </summary>
        private readonly Dictionary<string, Button> _footCards = new();
        private readonly Dictionary<string, BootIcon> _footIcons = new();

        // step 2: position
        private PitchMap _pitch;
        private StatsPanel _stats;
        private RadarChart _radar;
        /// <summary>
        /// Keyed by the filter group names that are passed to the pitch map.
        /// </summary>
        private readonly Dictionary<string, Button> _groupChips = new();
        private VisualElement _posEmpty, _posDetail;
        private Label _posBadge, _posName, _posStyles, _ovStart, _ovMax;
        private RadarChart _radarOv;

        // step 3: football identity
        private VisualElement _bgHost, _persHost, _playHost;
        private Label _playNote;
        /// <summary>
        /// Tile lookups keyed by option id, so MarkSelected can highlight the current choice.
        /// </summary>
        private readonly Dictionary<string, Button> _bgTiles = new(), _persTiles = new(), _playTiles = new();

        // auto-save the draft, so logging out (or losing the connection) never loses progress
        private IVisualElementScheduledItem _saveDebounce;

        /// <summary>
        /// Marked serializable so JsonUtility can read and write it; the field names must match the
        /// JSON keys step and data.
        /// </summary>
        [System.Serializable]
        private class DraftEnvelope            // the server wraps the draft as { step, data }
        {
            public int step;
            public CreateCharacterRequest data;
        }

        /// <summary>
        /// Raised with the created or already existing character about 1.7 seconds after a
        /// successful submit, once the success overlay is showing.
        /// </summary>
        public event System.Action<CharacterDto> Completed;
        /// <summary>
        /// Raised straight from the header button with no extra save. Any save already scheduled by
        /// Touch stays queued.
        /// </summary>
        public event System.Action LogoutRequested;
        public event System.Action BackRequested;

        public CharacterCreateScreen(VisualElement root, GameApi game, AccountDto account, DraftDto draft)
        {
            _root = root;
            _game = game;
            _account = account;
            _data = game.Data;
            _serverDraft = draft;

            // restore the server's draft (a safety net + the fallback)
            LoadDraft();

            // LoadDraft must run before the builders, because some of them read _d, such as the
            // look string and the selected background and personality tiles.
            BuildChrome();
            BuildStep0();
            BuildStep1();
            BuildStep2();
            BuildStep3();
            BuildStep4Static();

            // Pushes the restored draft into every widget without raising change callbacks, then
            // saves once.
            ApplyAll();
            // Opens the restored page without the slide, then plays the card intro for it.
            GoToImmediate(_step);
            UiUtil.TrimLastMargins(_root);
            ScrollArrows.AttachAll(_root);
            PlayIntro(_step);
        }

        /// <summary>
        /// Defaults for a fresh draft. LoadDraft falls back to the same age, height, weight, foot
        /// and appearance values when a restored draft holds zeros or invalid entries.
        /// </summary>
        private static CreateCharacterRequest NewDraft() => new CreateCharacterRequest
        {
            name = "",
            nickname = "",
            gender = "male",
            age = 22,
            nationality = "",
            skinTone = 1,
            eyeColor = 0,
            hairStyle = 0,
            hairColor = 1,
            heightCm = 178,
            weightKg = 72,
            preferredFoot = "right",
            position = "",
            personality = "",
            playstyle = "",
            background = "",
        };

        // ----------------------------------------------------------------- draft

        private void LoadDraft()
        {
            // Starts from a fresh draft, so an early return leaves a usable state.
            _d = NewDraft();
            _step = 0;
            try
            {
                // With no usable server draft, the fresh one and page 0 are kept.
                if (_serverDraft == null || !_serverDraft.exists || _serverDraft.data == null) return;
                _d = _serverDraft.data;
                _step = Mathf.Clamp(_serverDraft.step, 0, StepCount - 1);
                // A restored draft counts as having a chosen hair style, so a later gender switch
                // will not reset it in SetGender.
                _hairTouched = true;
                // Zero means unset and becomes the default before clamping. For example, age 0
                // becomes 22, age 45 becomes 40, and height 230 becomes 210.
                _d.age = Mathf.Clamp(_d.age == 0 ? 22 : _d.age, 18, 40);
                _d.heightCm = Mathf.Clamp(_d.heightCm == 0 ? 178 : _d.heightCm, 150, 210);
                _d.weightKg = Mathf.Clamp(_d.weightKg == 0 ? 72 : _d.weightKg, 50, 120);
                if (!CharacterRules.IsValidGender(_d.gender)) _d.gender = "male";
                if (!CharacterRules.IsValidFoot(_d.preferredFoot)) _d.preferredFoot = "right";
                // The four appearance indices are checked as a set, so one bad index resets all
                // four to the defaults.
                if (!CharacterRules.IsValidAppearance(_d.skinTone, _d.eyeColor, _d.hairStyle, _d.hairColor))
                {
                    _d.skinTone = 1;
                    _d.eyeColor = 0;
                    _d.hairStyle = 0;
                    _d.hairColor = 1;
                }
                // Null strings become empty, so later IsNullOrEmpty checks, Trim calls and id
                // comparisons behave the same for every field.
                _d.name ??= "";
                _d.nickname ??= "";
                _d.nationality ??= "";
                _d.position ??= "";
                _d.background ??= "";
                _d.personality ??= "";
                _d.playstyle ??= "";
                // Ids that are no longer in the game data are cleared, which makes the matching
                // page fail validation again.
                if (!_data.backgrounds.Any(b => b.id == _d.background)) _d.background = "";
                if (!_data.personalities.Any(p => p.id == _d.personality)) _d.personality = "";
                // A playstyle belongs to its position. An unknown position clears both, and a
                // known one keeps the playstyle only if that position lists it.
                var pos = _data.positions.FirstOrDefault(p => p.code == _d.position);
                if (pos == null) { _d.position = ""; _d.playstyle = ""; }
                else if (!pos.playstyles.Any(s => s.id == _d.playstyle)) _d.playstyle = "";
            }
            catch (System.Exception)
            {
                // Any failure while sanitizing discards the restored draft entirely instead of
                // keeping a half-corrected one.
                _d = NewDraft();
                _step = 0;
            }
        }

        private void SaveDraftNow()
        {
            // A JsonUtility round trip builds a separate copy, so edits made while the request is
            // pending cannot change what is sent.
            var snapshot = JsonUtility.FromJson<CreateCharacterRequest>(JsonUtility.ToJson(_d));
            // Not awaited; the status label updates when the call finishes.
            _ = PersistDraftAsync(_step, snapshot);
        }

        private void Touch()
        {
            _saveNote.text = "Saving...";
            // Each call cancels the pending save and schedules a new one 350 ms out. A burst of
            // keystrokes 100 ms apart therefore produces a single save 350 ms after the last key.
            _saveDebounce?.Pause();
            _saveDebounce = _root.schedule.Execute(SaveDraftNow);
            _saveDebounce.ExecuteLater(350);
            // An edit can make the current page valid or invalid, so the Next button's blocked
            // look refreshes immediately rather than after the save.
            UpdateNextState();
        }

        /// <summary>
        /// Saves run independently of each other; if two overlap, the one that finishes last sets
        /// the status text.
        /// </summary>
        private async Awaitable PersistDraftAsync(int step, CreateCharacterRequest snapshot)
        {
            try
            {
                var res = await _game.SaveDraftAsync(step, snapshot);
                _saveNote.text = res.Ok ? "Draft saved to your account" : "Could not save the draft";
            }
            catch (System.Exception)
            {
                // A thrown call is reported the same way as a refused save.
                _saveNote.text = "Could not save the draft";
            }
        }

        // --------------------------------------------------------------- chrome

        private void BuildChrome()
        {
            // Header elements are found by name through UiUtil.Req, so the layout must provide
            // each name used here.
            UiUtil.Req<Label>(_root, "create-account").text = "SIGNED IN AS " + _account.username.ToUpperInvariant();
            UiUtil.Req<Button>(_root, "create-logout").clicked += () => LogoutRequested?.Invoke();
            UiUtil.Req<Button>(_root, "create-back").clicked += () => BackRequested?.Invoke();

            for (int i = 0; i < StepCount; i++)
            {
                // Copied on each pass so every lambda captures its own step index rather than the
                // loop variable.
                int idx = i;
                _stepButtons[i] = UiUtil.Req<Button>(_root, "step-" + i);
                _stepButtons[i].clicked += () => TryGoTo(idx);
                _pages[i] = UiUtil.Req<VisualElement>(_root, "page-" + i);
            }

            _progress = UiUtil.Req<VisualElement>(_root, "progress-fill");
            _back = UiUtil.Req<Button>(_root, "btn-back");
            _next = UiUtil.Req<Button>(_root, "btn-next");
            _message = UiUtil.Req<Label>(_root, "create-message");
            _saveNote = UiUtil.Req<Label>(_root, "save-note");
            _success = UiUtil.Req<VisualElement>(_root, "create-success");

            // Back moves one page down only. It is ignored on page 0 or during a submit, and
            // TryGoTo never validates backward moves.
            _back.clicked += () => { if (_step > 0 && !_submitting) TryGoTo(_step - 1); };
            _next.clicked += OnNext;

            // Edit buttons edit-0..edit-3 cover the input pages only, and each one jumps through
            // TryGoTo like a step button.
            for (int s = 0; s < StepCount - 1; s++)
            {
                int idx = s;
                UiUtil.Req<Button>(_root, "edit-" + idx).clicked += () => TryGoTo(idx);
            }
        }

        private void OnNext()
        {
            if (_submitting) return;
            // On the last page Next submits; elsewhere it advances one page through validation.
            if (_step == StepCount - 1) _ = SubmitAsync();
            else TryGoTo(_step + 1);
        }

        private void TryGoTo(int target)
        {
            // Clicking the current step does nothing, so no save or intro replay happens.
            if (_submitting || target == _step) return;
            // Forward moves validate every page before the target, not just the current one. For
            // example, on page 0 with a valid page 0 but no position, clicking step 4 lands on
            // page 2 with its message. If page 0 itself fails, the screen stays put and only the
            // message appears.
            if (target > _step)
            {
                for (int s = 0; s < target; s++)
                {
                    string problem = ValidateStep(s);
                    if (problem != null)
                    {
                        // Turning on error display here is what makes later field edits refresh
                        // their errors live.
                        _showErrors = true;
                        RefreshErrors();
                        if (s != _step) GoTo(s, backward: s < _step);
                        SetMessage(problem, true);
                        return;
                    }
                }
            }
            // Backward moves, and forward moves that passed validation, land here.
            GoTo(target, backward: target < _step);
        }

        private void GoToImmediate(int step)
        {
            // Sets every page's classes directly, with no delayed steps. Earlier pages get
            // page-left, later pages get page-right, and all but the current page get page-gone.
            _step = step;
            for (int s = 0; s < StepCount; s++)
            {
                _pages[s].RemoveFromClassList("page-left");
                _pages[s].RemoveFromClassList("page-right");
                _pages[s].EnableInClassList("page-gone", s != step);
                if (s < step) _pages[s].AddToClassList("page-left");
                if (s > step) _pages[s].AddToClassList("page-right");
            }
            AfterStepChange();
        }

        private void GoTo(int target, bool backward)
        {
            _step = target;
            // Clears any earlier error message as soon as the page changes.
            SetMessage("", false);

            for (int s = 0; s < StepCount; s++)
            {
                var page = _pages[s];
                if (s == _step)
                {
                    page.RemoveFromClassList("page-gone");
                    // A page that already has a side class keeps it. A page without one is placed
                    // on the side the player is coming from: page-left when moving back,
                    // page-right when moving forward.
                    if (!page.ClassListContains("page-left") && !page.ClassListContains("page-right"))
                        page.AddToClassList(backward ? "page-left" : "page-right");
                    // After 40 ms the side classes are dropped so the page settles into place. The
                    // check skips this if a later navigation has already made a different page
                    // current.
                    page.schedule.Execute(() =>
                    {
                        if (_pages[_step] == page)
                        {
                            page.RemoveFromClassList("page-left");
                            page.RemoveFromClassList("page-right");
                        }
                    }).ExecuteLater(40);
                }
                else
                {
                    page.RemoveFromClassList("page-left");
                    page.RemoveFromClassList("page-right");
                    // Every other page is placed on its side of the new current page, and gets
                    // page-gone 420 ms later unless it has become current again by then.
                    page.AddToClassList(s < _step ? "page-left" : "page-right");
                    int captured = s;
                    page.schedule.Execute(() => { if (_step != captured) _pages[captured].AddToClassList("page-gone"); }).ExecuteLater(420);
                }
            }
            // Each animated page change refreshes page-specific content and replays the card
            // intro. It also saves the draft with the new step right away, bypassing the debounce.
            AfterStepChange();
            PlayIntro(_step);
            SaveDraftNow();
        }

        private void PlayIntro(int step)
        {
            var cards = new List<VisualElement>();
            // Collects the page's elements that have the card class, in tree order.
            _pages[step].Query(className: "card").ForEach(cards.Add);
            for (int i = 0; i < cards.Count; i++)
            {
                var c = cards[i];
                c.AddToClassList("card-in");
                // Staggers the removal of card-in: with three cards, the class comes off at 60,
                // 150 and 240 ms.
                c.schedule.Execute(() => c.RemoveFromClassList("card-in")).ExecuteLater(60 + i * 90);
            }
        }

        private void AfterStepChange()
        {
            // Content that depends on other pages is rebuilt on entry. Playstyles depend on the
            // chosen position, and the overview depends on everything.
            if (_step == 3) RefreshPlaystyleTiles();
            if (_step == 4) BuildOverview();
            if (_step == 2 && !string.IsNullOrEmpty(_d.position)) ShowPosition(_d.position);
            if (_step == 1) UpdatePhysicalVisuals();

            for (int s = 0; s < StepCount; s++)
            {
                var btn = _stepButtons[s];
                btn.EnableInClassList("step-active", s == _step);
                // A step is marked done only if it is behind the current page and still validates.
                // A draft restored onto a later page can leave an invalid earlier step unmarked.
                btn.EnableInClassList("step-done", s < _step && ValidateStep(s) == null);
            }

            // Progress fills by page: page 0 shows 20%, page 2 shows 60%, and the overview shows
            // 100%.
            _progress.style.width = Length.Percent((_step + 1) * 100f / StepCount);
            _back.EnableInClassList("btn-hidden", _step == 0);
            _back.SetEnabled(_step > 0);
            _next.text = _step == StepCount - 1 ? "CREATE PLAYER" : "NEXT";
            UpdateNextState();
        }

        private void UpdateNextState()
        {
            // Sets only a visual class; a blocked Next still calls TryGoTo, which validates and
            // shows the message. The overview page is never marked blocked because SubmitAsync
            // revalidates.
            _next.EnableInClassList("btn-blocked", _step < StepCount - 1 && ValidateStep(_step) != null);
        }

        private void SetMessage(string text, bool error)
        {
            _message.text = text ?? "";
            _message.EnableInClassList("message-error", error);
        }

        // ------------------------------------------------------------ validation

        private string ValidateStep(int step)
        {
            // Returns the first problem on a page as a message, or null when it passes. Only pages
            // 0-3 are checked; the overview and any other index always pass.
            switch (step)
            {
                case 0:
                    if (!CharacterRules.IsValidName(_d.name)) return "Enter your player name (2-24 letters).";
                    if (!CharacterRules.IsValidNickname(_d.nickname)) return "Enter a nickname (2-16 characters).";
                    if (!CharacterRules.IsValidGender(_d.gender)) return "Choose a gender.";
                    if (!CharacterRules.IsValidAge(_d.age)) return "Age must be 18-40.";
                    // Nationality is checked only for being non-empty; the picker supplies the
                    // code.
                    if (string.IsNullOrEmpty(_d.nationality)) return "Choose a nationality.";
                    return null;
                case 1:
                    // Height, weight and foot share one message, since the sliders and foot cards
                    // set these values directly.
                    if (!CharacterRules.IsValidHeight(_d.heightCm) || !CharacterRules.IsValidWeight(_d.weightKg)
                        || !CharacterRules.IsValidFoot(_d.preferredFoot))
                        return "Complete your physical information.";
                    return null;
                case 2:
                    if (string.IsNullOrEmpty(_d.position)) return "Choose a position on the pitch.";
                    return null;
                case 3:
                    if (string.IsNullOrEmpty(_d.background)) return "Choose your football background.";
                    if (string.IsNullOrEmpty(_d.personality)) return "Choose your personality.";
                    // Playstyle is checked only for emptiness. OnPositionChosen and LoadDraft
                    // clear it when it does not belong to the position.
                    if (string.IsNullOrEmpty(_d.playstyle)) return "Choose your playstyle.";
                    return null;
            }
            return null;
        }

        private void RefreshErrors()
        {
            // While errors are off, all three labels are blanked; the field-invalid classes are
            // left as they are.
            if (!_showErrors) { _eName.text = _eNick.text = _eNation.text = ""; return; }
            _eName.text = CharacterRules.IsValidName(_d.name) ? "" : "Enter a name with 2-24 letters.";
            _name.EnableInClassList("field-invalid", _eName.text.Length > 0);
            _eNick.text = CharacterRules.IsValidNickname(_d.nickname) ? "" : "A nickname is required (2-16 characters).";
            _nick.EnableInClassList("field-invalid", _eNick.text.Length > 0);
            // The nation error has only a label, with no field highlight.
            _eNation.text = string.IsNullOrEmpty(_d.nationality) ? "Choose a nationality." : "";
        }

        // ------------------------------------------------------------ avatar

        private AvatarView AddStage(string stageName, bool ball = true, bool hud = true)
        {
            // Layers are added in draw order: the spot, the pitch backdrop, the avatar filling the
            // host, then the HUD overlays on top.
            var host = UiUtil.Req<VisualElement>(_root, stageName);
            var backdrop = new VisualElement { pickingMode = PickingMode.Ignore };
            backdrop.AddToClassList("stage-spot");
            host.Add(backdrop);
            host.Add(new PitchBackdrop());
            var view = new AvatarView { ShowBall = ball, ShowHud = hud };
            UiUtil.Fill(host, view);
            if (hud)
            {
                host.Add(new HudBrackets());
                host.Add(new ScanLine());
                var tag = new Label("EVTATRO  //  PLAYER SCAN") { pickingMode = PickingMode.Ignore };
                tag.AddToClassList("hud-tag");
                host.Add(tag);
            }
            return view;
        }

        // ---------------------------------------------------- step 1: details

        private void BuildStep0()
        {
            _name = UiUtil.Req<TextField>(_root, "f-name");
            _nick = UiUtil.Req<TextField>(_root, "f-nick");
            // FieldGuard limits what each field accepts, using its Letters and Nick rules.
            FieldGuard.Apply(_name, FieldGuard.Letters);
            FieldGuard.Apply(_nick, FieldGuard.Nick);
            _eName = UiUtil.Req<Label>(_root, "e-name");
            _eNick = UiUtil.Req<Label>(_root, "e-nick");
            _eNation = UiUtil.Req<Label>(_root, "e-nation");
            _ageValue = UiUtil.Req<Label>(_root, "age-value");
            _male = UiUtil.Req<Button>(_root, "g-male");
            _female = UiUtil.Req<Button>(_root, "g-female");
            _ageHost = UiUtil.Req<VisualElement>(_root, "age-host");

            // Each keystroke writes straight into the draft, refreshes errors only once error
            // display is on, and schedules an auto-save.
            _name.RegisterValueChangedCallback(e => { _d.name = e.newValue; if (_showErrors) RefreshErrors(); Touch(); });
            _nick.RegisterValueChangedCallback(e => { _d.nickname = e.newValue; if (_showErrors) RefreshErrors(); Touch(); });
            _male.clicked += () => SetGender("male");
            _female.clicked += () => SetGender("female");

            _genderMale = new AvatarView { ShowBall = false, Animated = false };
            _genderFemale = new AvatarView { ShowBall = false, Animated = false };
            UiUtil.Fill(UiUtil.Req<VisualElement>(_root, "gender-av-male"), _genderMale);
            UiUtil.Fill(UiUtil.Req<VisualElement>(_root, "gender-av-female"), _genderFemale);

            BuildAgeCarousel();

            // Started without awaiting; they finish later and update the UI when their data
            // arrives.
            LoadInfoAsync();            // full position / feet / trait descriptions
            LoadNationCountsAsync();   // live player counts per nation

            _nation = new NationPicker(_data.nations);
            // Picking a nation always calls RefreshErrors, which decides whether anything is
            // shown.
            _nation.Changed += code => { _d.nationality = code; RefreshErrors(); Touch(); };
            UiUtil.Req<VisualElement>(_root, "nation-host").Add(_nation);

            // Step 0's own avatar preview; the same draft drives _avatar1 and _avatar4.
            _avatar0 = AddStage("avatar-stage-0");

            // Each swatch stores its palette index in the draft. The swatches are built even
            // though BuildLookPanel then hides their row.
            BuildSwatches("sw-skin", Palette.SkinTones, Palette.SkinNames, _skinSw, i => { _d.skinTone = i; AppearanceChanged(); });
            BuildSwatches("sw-eyes", Palette.EyeColors, Palette.EyeNames, _eyeSw, i => { _d.eyeColor = i; AppearanceChanged(); });
            BuildSwatches("sw-haircolor", Palette.HairColors, Palette.HairColorNames, _hairColSw, i => { _d.hairColor = i; AppearanceChanged(); });
            _hairStyleHost = UiUtil.Req<VisualElement>(_root, "sw-hairstyle");
            BuildLookPanel();
        }

        // The look panel; it takes the place of the old palettes.
        private void BuildLookPanel()
        {
            // Fills in a default look string when the draft has none, before the panel reads the
            // draft.
            if (string.IsNullOrEmpty(_d.look)) _d.look = new LookChoice().ToLook();
            // The row two levels above the skin swatches is hidden, and the look panel is added
            // beside it in the same parent.
            var skinRow = UiUtil.Req<VisualElement>(_root, "sw-skin").parent.parent;   // the "Appearance" wrap-row
            skinRow.style.display = DisplayStyle.None;
            // The panel receives the draft and the game's look data. Its Changed event runs the
            // same refresh-and-save path as the swatches.
            _lookPanel = new LookPanel(_d, _data.look);
            _lookPanel.Changed += AppearanceChanged;
            skinRow.parent.Add(_lookPanel);
        }

        private void BuildSwatches(string host, Color[] colors, string[] names, List<Button> store, System.Action<int> onPick)
        {
            var row = UiUtil.Req<VisualElement>(_root, host);
            for (int i = 0; i < colors.Length; i++)
            {
                int idx = i;
                // The names array must have at least as many entries as colors, because each
                // swatch takes its tooltip by the same index.
                var sw = new Button { tooltip = names[i] };
                sw.AddToClassList("swatch");
                sw.style.backgroundColor = colors[i];
                sw.clicked += () => onPick(idx);
                row.Add(sw);
                store.Add(sw);
            }
        }

        private void RebuildHairStyleChips()
        {
            bool female = _d.gender == "female";
            // Chips are created on the first call only. Later calls return here and keep the
            // existing chips and their labels.
            if (_hairStyleHost.childCount > 0) return;
            _hairStylesFemale = female;
            _hairStyleHost.Clear();
            var names = Palette.HairStyleNames(female);
            // Five chips, so a style chosen here is stored as 0..4.
            for (int i = 0; i < 5; i++)
            {
                int idx = i;
                var chip = new Button { text = names[i].ToUpperInvariant() };
                chip.AddToClassList("chip-btn");
                // Choosing a style marks hair as touched, so SetGender stops resetting it.
                chip.clicked += () => { _hairTouched = true; _d.hairStyle = idx; AppearanceChanged(); };
                _hairStyleHost.Add(chip);
            }
        }

        private void BuildAgeCarousel()
        {
            _ageHost.Clear();
            var left = new Button { text = "<" };
            left.AddToClassList("age-arrow");
            left.clicked += () => SetAge(_d.age - 1);
            _ageHost.Add(left);

            // Seven pills cover offsets -3..3 around the current age, named age-pill-0..age-pill-6
            // so RefreshAgeCarousel can find them. A click adds the pill's offset, so the pill two
            // to the right of 22 sets 24.
            for (int off = -3; off <= 3; off++)
            {
                int o = off;
                var pill = new Button();
                pill.AddToClassList("age-pill");
                pill.name = "age-pill-" + (o + 3);
                pill.clicked += () => SetAge(_d.age + o);
                _ageHost.Add(pill);
            }

            var right = new Button { text = ">" };
            right.AddToClassList("age-arrow");
            right.clicked += () => SetAge(_d.age + 1);
            _ageHost.Add(right);

            _ageHost.RegisterCallback<WheelEvent>(e =>
            {
                // Scrolling down (positive delta) adds a year and scrolling up removes one.
                // StopPropagation keeps the wheel from also scrolling a parent.
                SetAge(_d.age + (e.delta.y > 0 ? 1 : -1));
                e.StopPropagation();
            });
            RefreshAgeCarousel();
        }

        private void RefreshAgeCarousel()
        {
            for (int off = -3; off <= 3; off++)
            {
                var pill = _ageHost.Q<Button>("age-pill-" + (off + 3));
                if (pill == null) continue;
                int age = _d.age + off;
                bool valid = CharacterRules.IsValidAge(age);
                // Pills outside 18-40 are blanked and disabled. With age 19, offsets -3 and -2
                // give 16 and 17 and are empty, while -1 shows 18.
                pill.text = valid ? age.ToString() : "";
                pill.SetEnabled(valid);
                int abs = Mathf.Abs(off);
                // Pills are graded by distance: selected in the middle, near for one or two away,
                // far at three.
                pill.EnableInClassList("age-pill-selected", abs == 0);
                pill.EnableInClassList("age-pill-near", abs == 1 || abs == 2);
                pill.EnableInClassList("age-pill-far", abs == 3);
                pill.EnableInClassList("age-pill-empty", !valid);
            }
            _ageValue.text = _d.age.ToString();
        }

        private void SetGender(string g)
        {
            // Picking the current gender again changes nothing and does not save.
            if (_d.gender == g) return;
            _d.gender = g;
            // The hair style goes back to 0 on a gender switch, unless a chip click or a restored
            // draft has set _hairTouched.
            if (!_hairTouched) _d.hairStyle = 0;
            AppearanceChanged();
        }

        private void SetAge(int age)
        {
            // Clamped to 18-40 like in LoadDraft. When the clamp leaves the age unchanged, nothing
            // is saved; for example, pressing < at 18.
            age = Mathf.Clamp(age, 18, 40);
            if (age == _d.age) return;
            _d.age = age;
            RefreshAgeCarousel();
            Touch();
        }

        private void AppearanceChanged()
        {
            UpdateAppearanceVisuals();
            Touch();
        }

        private void UpdateAppearanceVisuals()
        {
            bool female = _d.gender == "female";
            RebuildHairStyleChips();
            _male.EnableInClassList("gender-card-selected", !female);
            _female.EnableInClassList("gender-card-selected", female);

            // Swatch and chip selection is decided by matching the index against the draft.
            for (int i = 0; i < _skinSw.Count; i++) _skinSw[i].EnableInClassList("swatch-selected", i == _d.skinTone);
            for (int i = 0; i < _eyeSw.Count; i++) _eyeSw[i].EnableInClassList("swatch-selected", i == _d.eyeColor);
            for (int i = 0; i < _hairColSw.Count; i++) _hairColSw[i].EnableInClassList("swatch-selected", i == _d.hairColor);
            int ci = 0;
            foreach (var c in _hairStyleHost.Children()) c.EnableInClassList("chip-btn-selected", ci++ == _d.hairStyle);

            _lookPanel?.SetGender(female);

            string look = _d.look ?? "";
            // Null views are skipped; each stage avatar gets the look string, then the gender and
            // colour indices.
            foreach (var view in new[] { _avatar0, _avatar1, _avatar4 })
                if (view != null) { view.SetLook(look); view.SetAppearance(female, _d.skinTone, _d.eyeColor, _d.hairStyle, _d.hairColor); }
            // Each gender card always shows its own gender with hair style 0 and the current skin,
            // eye and hair colours, so both previews follow colour edits.
            _genderMale?.SetAppearance(false, _d.skinTone, _d.eyeColor, 0, _d.hairColor);
            _genderFemale?.SetAppearance(true, _d.skinTone, _d.eyeColor, 0, _d.hairColor);
        }

        // --------------------------------------------------- step 2: physical

        private void BuildStep1()
        {
            _height = UiUtil.Req<SliderInt>(_root, "f-height");
            _weight = UiUtil.Req<SliderInt>(_root, "f-weight");
            _heightValue = UiUtil.Req<Label>(_root, "height-value");
            _weightValue = UiUtil.Req<Label>(_root, "weight-value");
            _bmiNote = UiUtil.Req<Label>(_root, "bmi-note");
            _bodyCaption = UiUtil.Req<Label>(_root, "body-caption");

            // Badges ht-0..ht-2 follow the order Short, Normal, Tall, which UpdatePhysicalVisuals
            // matches by name against CharacterRules.HeightType.
            for (int i = 0; i < 3; i++) _heightBadges[i] = UiUtil.Req<Label>(_root, "ht-" + i);
            var htNames = new[] { "Short", "Normal", "Tall" };
            for (int i = 0; i < 3; i++) { string id = htNames[i];
                // The trait list is read when the icon is clicked, not now. If the info has not
                // loaded by then, the popup shows its loading card.
                var info = TraitView.InfoIcon(() => ShowTraitPopup(_info?.heights, id, "HEIGHT TYPE"));
                info.AddToClassList("tv-info-badge"); _heightBadges[i].Add(info); }
            for (int i = 0; i < 4; i++) _weightBadges[i] = UiUtil.Req<Label>(_root, "wt-" + i);
            var wtNames = new[] { "Slim", "Average", "Athletic", "Stocky" };
            for (int i = 0; i < 4; i++) { string id = wtNames[i];
                var info = TraitView.InfoIcon(() => ShowTraitPopup(_info?.weights, id, "WEIGHT TYPE"));
                info.AddToClassList("tv-info-badge"); _weightBadges[i].Add(info); }

            // A slider change writes into the draft, redraws the badges, caption and avatars, then
            // schedules a save.
            _height.RegisterValueChangedCallback(e => { _d.heightCm = e.newValue; UpdatePhysicalVisuals(); Touch(); });
            _weight.RegisterValueChangedCallback(e => { _d.weightKg = e.newValue; UpdatePhysicalVisuals(); Touch(); });

            var footRow = UiUtil.Req<VisualElement>(_root, "foot-row");
            // The card keys right, left and both are the exact values stored in preferredFoot.
            AddFootCard(footRow, "right", "RIGHT", "Strong right foot", left: false, both: false);
            AddFootCard(footRow, "left", "LEFT", "Strong left foot", left: true, both: false);
            AddFootCard(footRow, "both", "BOTH", "Two-footed", left: false, both: true);

            _avatar1 = AddStage("avatar-stage-1");
        }

        private void AddFootCard(VisualElement host, string foot, string title, string sub, bool left, bool both)
        {
            var card = new Button();
            card.AddToClassList("foot-card");
            // Unselected boots use this grey, and UpdatePhysicalVisuals switches the selected boot
            // to the accent colour.
            var icon = new BootIcon { Left = left, Both = both, Color = Palette.Hex("#8B9DC0") };
            card.Add(icon);
            // The labels ignore picking, so clicks on them reach the card button.
            var t = new Label(title) { pickingMode = PickingMode.Ignore };
            t.AddToClassList("foot-title");
            var s = new Label(sub) { pickingMode = PickingMode.Ignore };
            s.AddToClassList("foot-sub");
            card.Add(t);
            card.Add(s);
            card.clicked += () => { _d.preferredFoot = foot; UpdatePhysicalVisuals(); Touch(); };
            // The corner icon opens this foot's description from the loaded info, looked up when
            // clicked.
            var info = TraitView.InfoIcon(() => ShowTraitPopup(_info?.feet, foot, "PREFERRED FOOT"));
            info.AddToClassList("tv-info-corner");
            card.Add(info);
            host.Add(card);
            _footCards[foot] = card;
            _footIcons[foot] = icon;
        }

        private void UpdatePhysicalVisuals()
        {
            // The height type comes from height alone; the weight type takes both height and
            // weight.
            string height = CharacterRules.HeightType(_d.heightCm);
            string weight = CharacterRules.WeightType(_d.heightCm, _d.weightKg);

            _heightValue.text = _d.heightCm + " cm";
            _weightValue.text = _d.weightKg + " kg";

            var htNames = new[] { "Short", "Normal", "Tall" };
            var wtNames = new[] { "Slim", "Average", "Athletic", "Stocky" };
            RefreshBodyDetail();
            // Only the badge whose name equals the computed type is lit; a type string outside
            // these names lights none.
            for (int i = 0; i < 3; i++) _heightBadges[i].EnableInClassList("type-badge-active", htNames[i] == height);
            for (int i = 0; i < 4; i++) _weightBadges[i].EnableInClassList("type-badge-active", wtNames[i] == weight);

            float bmi = CharacterRules.Bmi(_d.heightCm, _d.weightKg);
            _bmiNote.text = "Build is worked out from height and weight (BMI " + bmi.ToString("0.0") + ").";
            _bodyCaption.text = _d.heightCm + " cm  |  " + height + "      " + _d.weightKg + " kg  |  " + weight;

            // Every foot card and boot icon is set each time, so only the stored foot is
            // highlighted.
            foreach (var kv in _footCards)
            {
                bool selected = kv.Key == _d.preferredFoot;
                kv.Value.EnableInClassList("foot-card-selected", selected);
                _footIcons[kv.Key].SetColor(selected ? Palette.Accent : Palette.Hex("#8B9DC0"));
            }

            // Every avatar's body size follows the sliders.
            foreach (var view in new[] { _avatar0, _avatar1, _avatar4 })
                view?.SetBody(_d.heightCm, _d.weightKg);
        }

        // Loads the position / foot / trait descriptions once.
        private async Awaitable LoadInfoAsync()
        {
            try
            {
                var res = await _game.GetInfoAsync();
                // A failed or empty reply leaves _info null. Stats then stay at the seeded values,
                // and detail popups keep showing the loading card.
                if (!res.Ok || res.Data == null || res.Data.keys == null) return;
                _info = res.Data;
                // TraitView is built only once info exists; ShowTraitPopup treats a null _tv as
                // still loading.
                _tv = new TraitView(_info, _data);
                // Clearing the signature makes the body details rebuild with the new info.
                _bodySig = "";
                RefreshBodyDetail();
                // If the player is already at or past the position page, the panel and overview
                // are redrawn so their stats include the height, weight and foot modifiers.
                if (!string.IsNullOrEmpty(_d.position) && _step >= 2) ShowPosition(_d.position);
                if (_step == 4) BuildOverview();
            }
            catch (System.Exception) { }
        }

        // The nation picker's live player counts.
        private async Awaitable LoadNationCountsAsync()
        {
            try
            {
                var res = await _game.GetNationCountsAsync();
                if (!res.Ok || res.Data?.nations == null) return;
                var counts = new Dictionary<string, int>();
                // Counts are keyed by nation code; a repeated code keeps the last value.
                foreach (var c in res.Data.nations) counts[c.code] = c.players;
                // Null-conditional because BuildStep0 creates the picker after this call has
                // started.
                _nation?.SetCounts(counts);
            }
            catch (System.Exception) { }
        }

        // ------------------------------------------------ trait details popup

        private InfoDto _info;
        private TraitView _tv;
        private VisualElement _popup;

        // case-insensitive: the server ids ("Ambition"/"Poacher") differ from the static client ids
        private static TraitDto FindTrait(TraitDto[] list, string key)
        {
            // Returns the first entry whose id or name equals the key, ignoring case, so poacher
            // matches Poacher. Returns null for a null list or an empty key.
            if (list == null || string.IsNullOrEmpty(key)) return null;
            foreach (var t in list)
                if (string.Equals(t.id, key, System.StringComparison.OrdinalIgnoreCase)
                 || string.Equals(t.name, key, System.StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        private void CloseTraitPopup()
        {
            if (_popup == null) return;
            _popup.RemoveFromHierarchy();
            _popup = null;
        }

        private void ShowTraitPopup(TraitDto[] list, string id, string kindLabel)
        {
            // Only one popup is open at a time: any open one is removed first.
            CloseTraitPopup();
            var t = FindTrait(list, id);
            var scrim = TeamUi.Div("tv-scrim");
            // A press on the dim background itself closes the popup; presses inside the card have
            // a different target and leave it open.
            scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == scrim) CloseTraitPopup(); });
            // If the info is not loaded or no entry matches the id, a small card with a message
            // and a close button replaces the trait view.
            if (_tv == null || t == null)
            {
                var card = TeamUi.Div("card", "tv-panel");
                card.Add(TeamUi.Text(_tv == null ? "Loading the details..." : "No details for this option.", "hint"));
                card.Add(TeamUi.Btn("CLOSE", CloseTraitPopup, "btn-ghost", "btn-sm"));
                scrim.Add(card);
            }
            else scrim.Add(_tv.Popup(t, kindLabel, CloseTraitPopup));
            _popup = scrim;
            // Added to the root last, so it draws over the root's other children.
            _root.Add(scrim);
        }

        // The post-position stats, with the chosen Height/Weight Type and preferred
        // Foot applied - so the picker and the overview show exactly what you will get.
        private int[] StartStatsFor(PositionDto pos)
        {
            // Without info there are no modifiers, so the position's seeded start stats are
            // returned unchanged.
            if (_info == null) return pos.startStats;
            // Stat keys are taken in _data.stats order and passed alongside the start and max
            // arrays.
            var keys = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(_data.stats, s => s.key));
            // Applies the three chosen traits, looked up by height type, weight type and foot. A
            // type with no matching entry is passed as null.
            return Game.Contracts.BodyRules.ApplyMods(pos.startStats, pos.maxStats, keys, new[]
            {
                FindTrait(_info.heights, CharacterRules.HeightType(_d.heightCm)),
                FindTrait(_info.weights, CharacterRules.WeightType(_d.heightCm, _d.weightKg)),
                FindTrait(_info.feet, _d.preferredFoot),
            });
        }

        // The starting Overall: the server's modded number once its info is loaded, the
        // seeded one until then.
        private int StartOverallFor(PositionDto pos, int[] stats)
        {
            // Once info exists, the overall is recomputed from the given stats, converted to
            // doubles. Before that, the seeded startOverall is returned and the stats argument is
            // ignored.
            if (_info != null)
                return Game.Contracts.BodyRules.OverallFor(pos, System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(stats, v => (double)v)));
            return pos.startOverall;
        }

        private string _bodySig = "";

        // The descriptions of the three chosen things - your height type, weight type and
        // preferred foot.
        private void RefreshBodyDetail()
        {
            VisualElement host = null;
            if (host == null) return;
            if (_tv == null)
            {
                if (host.childCount == 0) host.Add(TeamUi.Text("Loading the details...", "hint"));
                return;
            }
            string ht = CharacterRules.HeightType(_d.heightCm);
            string wt = CharacterRules.WeightType(_d.heightCm, _d.weightKg);
            string fo = _d.preferredFoot;
            // The three chosen types form a signature, so repeated slider moves within the same
            // types skip the rebuild.
            string sig = ht + "|" + wt + "|" + fo;
            if (sig == _bodySig && host.childCount > 0) return;
            _bodySig = sig;
            host.Clear();

            void Add(string kind, TraitDto t, TraitDto[] list)
            {
                if (t == null) return;
                var card = TeamUi.Div("body-detail-card");
                var head = TeamUi.Div("body-detail-head");
                head.Add(TeamUi.Text(kind + ":  " + t.name.ToUpperInvariant(), "info-card-title"));
                var btn = TeamUi.Btn("DETAILS", () => ShowTraitPopup(list, t.id, kind + " TYPE"), "btn-ghost", "btn-sm", "body-detail-btn");
                head.Add(btn);
                card.Add(head);
                card.Add(TeamUi.Text(t.summary, "info-summary"));
                host.Add(card);
            }
            Add("HEIGHT", FindTrait(_info.heights, ht), _info.heights);
            Add("WEIGHT", FindTrait(_info.weights, wt), _info.weights);
            Add("FOOT", FindTrait(_info.feet, fo), _info.feet);
        }

        // ------------------------------------------------------- step 3: role

        private void BuildStep2()
        {
            _posEmpty = UiUtil.Req<VisualElement>(_root, "pos-empty");
            _posDetail = UiUtil.Req<VisualElement>(_root, "pos-detail");
            _posBadge = UiUtil.Req<Label>(_root, "pos-badge");
            _posName = UiUtil.Req<Label>(_root, "pos-name");
            _posStyles = UiUtil.Req<Label>(_root, "pos-styles");
            _ovStart = UiUtil.Req<Label>(_root, "ov-start");
            _ovMax = UiUtil.Req<Label>(_root, "ov-max");

            var filters = UiUtil.Req<VisualElement>(_root, "pos-filters");
            // Group chips; ALL is selected at the end of this method through SetFilter.
            foreach (var group in new[] { "ALL", "FWD", "MID", "DEF", "GK" })
            {
                string g = group;
                var chip = new Button { text = group };
                chip.AddToClassList("chip-btn");
                chip.clicked += () => SetFilter(g);
                filters.Add(chip);
                _groupChips[group] = chip;
            }

            _pitch = new PitchMap(_data);
            // Choosing on the pitch updates the draft and the position panel, then schedules a
            // save.
            _pitch.Selected += code => { OnPositionChosen(code); Touch(); };
            UiUtil.Req<VisualElement>(_root, "pitch-host").Add(_pitch);

            _stats = new StatsPanel(_data);
            UiUtil.Req<VisualElement>(_root, "stats-host-create").Add(_stats);
            _radar = new RadarChart(_data);
            UiUtil.Req<VisualElement>(_root, "radar-host-create").Add(_radar);

            SetFilter("ALL");
        }

        private void SetFilter(string group)
        {
            // The pitch does the filtering; only the chip highlight is kept here.
            _pitch.Filter(group);
            foreach (var kv in _groupChips) kv.Value.EnableInClassList("chip-btn-selected", kv.Key == group);
        }

        private void OnPositionChosen(string code)
        {
            _d.position = code;
            var pos = _data.positions.FirstOrDefault(p => p.code == code);
            // The playstyle survives only if the new position lists it, so switching position can
            // make page 3 invalid again.
            if (pos == null || !pos.playstyles.Any(s => s.id == _d.playstyle)) _d.playstyle = "";
            ShowPosition(code);
        }

        private void ShowPosition(string code)
        {
            var pos = _data.positions.FirstOrDefault(x => x.code == code);
            // An unknown code leaves the panel as it was.
            if (pos == null) return;

            _posEmpty.style.display = DisplayStyle.None;
            _posDetail.style.display = DisplayStyle.Flex;
            // The hidden class is added and removed 30 ms later, so the detail panel replays its
            // reveal on every selection.
            _posDetail.AddToClassList("pos-detail-hidden");
            _posDetail.schedule.Execute(() => _posDetail.RemoveFromClassList("pos-detail-hidden")).ExecuteLater(30);

            var color = Palette.GroupColor(pos.group);
            _posBadge.text = pos.code;
            _posBadge.style.backgroundColor = color;
            _posName.text = pos.name.ToUpperInvariant();
            // Positions without style tags show a fixed line instead.
            _posStyles.text = pos.styles != null && pos.styles.Length > 0 ? string.Join("  |  ", pos.styles) : "Last line of defence";

            // The same modded stats feed the overall, the stat bars and the radar, so all three
            // agree.
            var start = StartStatsFor(pos);
            _ovStart.text = StartOverallFor(pos, start).ToString();
            _ovMax.text = "/ " + pos.maxOverall;

            _stats.SetValues(start, pos.maxStats);
            _radar.SetAccent(color);
            // The last argument tells the radar whether the position is in the GK group.
            _radar.SetValues(start, pos.maxStats, pos.group == "GK");
        }

        // ------------------------------------------------- step 4: identity

        private void BuildStep3()
        {
            _bgHost = UiUtil.Req<VisualElement>(_root, "bg-host");
            _persHost = UiUtil.Req<VisualElement>(_root, "pers-host");
            _playHost = UiUtil.Req<VisualElement>(_root, "play-host");
            _playNote = UiUtil.Req<Label>(_root, "play-note");

            // Background icons are chosen by list position; a fifth or later background gets a
            // question mark.
            var bgIcons = new[] { "S", "A", "C", "P" };
            for (int i = 0; i < _data.backgrounds.Length; i++)
            {
                var bg = _data.backgrounds[i];
                string id = bg.id;
                var tile = OptionTile(i < bgIcons.Length ? bgIcons[i] : "?", bg.name.ToUpperInvariant(), bg.description, null,
                    () => { _d.background = id; MarkSelected(_bgTiles, id); Touch(); },
                    () => ShowTraitPopup(_info?.backgrounds, id, "BACKGROUND"));
                _bgHost.Add(tile);
                _bgTiles[id] = tile;
            }

            foreach (var p in _data.personalities)
            {
                string id = p.id;
                var tile = OptionTile(Initials(p.name), p.name.ToUpperInvariant(), p.description, null,
                    () => { _d.personality = id; MarkSelected(_persTiles, id); Touch(); },
                    () => ShowTraitPopup(_info?.personalities, id, "PERSONALITY"));
                _persHost.Add(tile);
                _persTiles[id] = tile;
            }
            // Restored choices are highlighted once the tiles exist. Playstyle tiles are built
            // later because they depend on the position.
            MarkSelected(_bgTiles, _d.background);
            MarkSelected(_persTiles, _d.personality);
        }

        private static string Initials(string name)
        {
            // A name of two or more words, split on spaces and hyphens, gives the first letters of
            // its first two words: Hot-headed gives HH. A single word gives its first two letters:
            // Leader gives LE.
            var parts = name.Split(new[] { ' ', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return name.Substring(0, System.Math.Min(2, name.Length)).ToUpperInvariant();
            return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant();
        }

        private static Button OptionTile(string icon, string title, string desc, string[] traits, System.Action onClick,
            System.Action onDetails = null)
        {
            var tile = new Button();
            tile.AddToClassList("option-tile");
            // All inner elements ignore picking, so the whole tile acts as one button.
            var iconLabel = new Label(icon) { pickingMode = PickingMode.Ignore };
            iconLabel.AddToClassList("tile-icon");
            tile.Add(iconLabel);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("tile-body");
            var tt = new Label(title) { pickingMode = PickingMode.Ignore };
            tt.AddToClassList("tile-title");
            body.Add(tt);
            if (!string.IsNullOrEmpty(desc))
            {
                var d = new Label(desc) { pickingMode = PickingMode.Ignore };
                d.AddToClassList("tile-desc");
                body.Add(d);
            }
            // Trait tags are added only for a non-empty array.
            if (traits != null && traits.Length > 0)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("tile-traits");
                foreach (var t in traits)
                {
                    var tag = new Label(t.ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                    tag.AddToClassList("tile-trait");
                    row.Add(tag);
                }
                body.Add(row);
            }
            tile.Add(body);
            // The info icon appears only when a details action is given.
            if (onDetails != null)
            {
                var info = TraitView.InfoIcon(onDetails);
                info.AddToClassList("tv-info-corner");
                tile.Add(info);
            }
            // The SELECTED label is added to every tile; MarkSelected only toggles the tile's
            // option-tile-selected class.
            var check = new Label("SELECTED") { pickingMode = PickingMode.Ignore };
            check.AddToClassList("tile-check");
            tile.Add(check);
            tile.clicked += () => onClick();
            return tile;
        }

        private static void MarkSelected(Dictionary<string, Button> tiles, string id)
        {
            // Only the tile whose id matches is marked, so an empty or unknown id clears them all.
            foreach (var kv in tiles) kv.Value.EnableInClassList("option-tile-selected", kv.Key == id);
        }

        private void RefreshPlaystyleTiles()
        {
            // Both the elements and the id lookup are rebuilt from scratch, because the list
            // depends on the current position.
            _playHost.Clear();
            _playTiles.Clear();
            var pos = _data.positions.FirstOrDefault(p => p.code == _d.position);
            if (pos == null)
            {
                // With no position yet, the page shows only a hint and no tiles.
                _playNote.text = "Pick a position first to see the playstyles available to you.";
                return;
            }
            _playNote.text = "Playstyles available for " + pos.name + ". Your playstyle can grow as you play.";
            foreach (var s in pos.playstyles)
            {
                string id = s.id;
                // The icon is the first letter of the playstyle name.
                var tile = OptionTile(s.name.Substring(0, 1).ToUpperInvariant(), s.name.ToUpperInvariant(), s.description, null,
                    () => { _d.playstyle = id; MarkSelected(_playTiles, id); Touch(); },
                    () => ShowTraitPopup(_info?.playstyles, id, "PLAYSTYLE"));
                _playHost.Add(tile);
                _playTiles[id] = tile;
            }
            MarkSelected(_playTiles, _d.playstyle);
        }

        // ------------------------------------------------- step 5: overview

        private void BuildStep4Static()
        {
            // Only the avatar stage and radar are created once; BuildOverview rebuilds the
            // overview text on each visit.
            _avatar4 = AddStage("avatar-stage-4");
            _radarOv = new RadarChart(_data);
            UiUtil.Req<VisualElement>(_root, "radar-host-ov").Add(_radarOv);
        }

        private string NationName(string code)
        {
            var n = _data.nations.FirstOrDefault(x => x.code == code);
            // An unknown code falls back to the code itself.
            return n != null ? n.name : code;
        }

        private void BuildOverview()
        {
            // The position can be null when none is set; the position-dependent sections are then
            // left empty.
            var pos = _data.positions.FirstOrDefault(x => x.code == _d.position);

            // Names are shown trimmed, the way SubmitAsync sends them.
            UiUtil.Req<Label>(_root, "ov-name").text = _d.name.Trim();
            UiUtil.Req<Label>(_root, "ov-nick").text = "\"" + _d.nickname.Trim() + "\"";

            var chips = UiUtil.Req<VisualElement>(_root, "ov-chips");
            chips.Clear();
            if (pos != null) chips.Add(UiUtil.Chip(pos.code + "  " + pos.name.ToUpperInvariant(), Palette.GroupColor(pos.group)));
            chips.Add(UiUtil.Chip(_d.nationality + "  " + NationName(_d.nationality).ToUpperInvariant()));

            var personal = UiUtil.Req<VisualElement>(_root, "ov-personal");
            personal.Clear();
            personal.Add(UiUtil.KeyValue("Name", _d.name.Trim()));
            personal.Add(UiUtil.KeyValue("Nickname", _d.nickname.Trim()));
            personal.Add(UiUtil.KeyValue("Gender", _d.gender == "female" ? "Female" : "Male"));
            personal.Add(UiUtil.KeyValue("Age", _d.age.ToString()));
            personal.Add(UiUtil.KeyValue("Nationality", NationName(_d.nationality)));
            // The hair shown is the look string's hair index, clamped to 0..20 and named from the
            // male style list, not from the hairStyle chip index.
            personal.Add(UiUtil.KeyValue("Look", Palette.SkinNames[_d.skinTone] + " skin, " + Palette.EyeNames[_d.eyeColor] + " eyes, "
                + Palette.HairColorNames[_d.hairColor] + " " + Palette.HairStyleNames(false)[System.Math.Max(0, System.Math.Min(20, LookChoice.From(_d.look).Hair))].ToLowerInvariant()));

            var phys = UiUtil.Req<VisualElement>(_root, "ov-physical");
            phys.Clear();
            phys.Add(UiUtil.KeyValue("Height", _d.heightCm + " cm  (" + CharacterRules.HeightType(_d.heightCm) + ")"));
            phys.Add(UiUtil.KeyValue("Weight", _d.weightKg + " kg  (" + CharacterRules.WeightType(_d.heightCm, _d.weightKg) + ")"));
            // Capitalises the stored foot value, so left becomes Left.
            phys.Add(UiUtil.KeyValue("Preferred foot", char.ToUpperInvariant(_d.preferredFoot[0]) + _d.preferredFoot.Substring(1)));

            var posBox = UiUtil.Req<VisualElement>(_root, "ov-position");
            posBox.Clear();
            if (pos != null)
            {
                posBox.Add(UiUtil.KeyValue("Position", pos.code + " - " + pos.name));
                posBox.Add(UiUtil.KeyValue("Style", pos.styles != null && pos.styles.Length > 0 ? string.Join(", ", pos.styles) : "-"));
                // The overall uses the same modded stats as the position page.
                posBox.Add(UiUtil.KeyValue("Overall", StartOverallFor(pos, StartStatsFor(pos)) + " (max " + pos.maxOverall + ")"));
            }

            var profile = UiUtil.Req<VisualElement>(_root, "ov-profile");
            profile.Clear();
            var bg = _data.backgrounds.FirstOrDefault(b => b.id == _d.background);
            var pe = _data.personalities.FirstOrDefault(p => p.id == _d.personality);
            var ps = pos != null ? pos.playstyles.FirstOrDefault(s => s.id == _d.playstyle) : null;
            // The background is labelled permanent; personality and playstyle carry no such note.
            profile.Add(UiUtil.KeyValue("Background", bg != null ? bg.name + " (permanent)" : "-"));
            profile.Add(UiUtil.KeyValue("Personality", pe != null ? pe.name : "-"));
            profile.Add(UiUtil.KeyValue("Playstyle", ps != null ? ps.name : "-"));

            var cond = UiUtil.Req<VisualElement>(_root, "ov-condition");
            cond.Clear();
            var sc = _data.startingCondition;
            // The condition block is filled only when the game data includes a starting condition.
            if (sc != null)
            {
                cond.Add(UiUtil.KeyValue("Morale", PlayerCondition.MoraleLabel(sc.morale)));
                cond.Add(UiUtil.KeyValue("Fitness", PlayerCondition.FitnessLabel(sc.fitness)));
                cond.Add(UiUtil.KeyValue("Fatigue", sc.fatigue + "%"));
                cond.Add(UiUtil.KeyValue("Stress", sc.stress + "%"));
                cond.Add(UiUtil.KeyValue("Form", sc.form.ToString("0.0") + " / 10"));
                cond.Add(UiUtil.KeyValue("Experience", sc.experience.ToString()));
            }

            var summary = UiUtil.Req<VisualElement>(_root, "ov-summary");
            summary.Clear();
            if (pos != null)
            {
                var start = StartStatsFor(pos);
                summary.Add(UiUtil.SummaryBlock("OVERALL", StartOverallFor(pos, start), pos.maxOverall, Palette.Hex("#F5C451")));
                // One block per stat group, each comparing the start total with the position's max
                // total.
                foreach (var g in new[] { "physical", "technical", "cognitive" })
                    summary.Add(UiUtil.SummaryBlock(g.ToUpperInvariant(), StatsPanel.GroupTotal(_data, g, start), StatsPanel.GroupTotal(_data, g, pos.maxStats), Palette.GroupColor(g)));
                _radarOv.SetAccent(Palette.GroupColor(pos.group));
                _radarOv.SetValues(start, pos.maxStats, pos.group == "GK");
            }

            // Margins are trimmed again because this method has added new elements.
            UiUtil.TrimLastMargins(_root);
        }

        // --------------------------------------------------------------- data

        private void ApplyAll()
        {
            // SetValueWithoutNotify keeps the change callbacks from firing, so restoring a field
            // does not schedule a save for it.
            _name.SetValueWithoutNotify(_d.name);
            _nick.SetValueWithoutNotify(_d.nickname);
            _height.SetValueWithoutNotify(_d.heightCm);
            _weight.SetValueWithoutNotify(_d.weightKg);
            RefreshAgeCarousel();
            // An empty nationality is passed to the picker as null.
            _nation.SetValue(string.IsNullOrEmpty(_d.nationality) ? null : _d.nationality, false);
            UpdateAppearanceVisuals();
            UpdatePhysicalVisuals();
            // The pitch selection and the position panel are restored only when a position is set.
            if (!string.IsNullOrEmpty(_d.position))
            {
                _pitch.Select(_d.position, false);
                ShowPosition(_d.position);
            }
            RefreshPlaystyleTiles();
            // One immediate save of the sanitized draft and restored step.
            SaveDraftNow();
        }

        // -------------------------------------------------------------- submit

        private async Awaitable SubmitAsync()
        {
            // Revalidates pages 0-3 on submit, turns errors on, and jumps back to the first page
            // that fails.
            for (int s = 0; s < StepCount - 1; s++)
            {
                string problem = ValidateStep(s);
                if (problem != null)
                {
                    _showErrors = true;
                    RefreshErrors();
                    GoTo(s, backward: true);
                    SetMessage(problem, true);
                    return;
                }
            }

            // Locks navigation and both buttons while the request runs.
            _submitting = true;
            _next.SetEnabled(false);
            _back.SetEnabled(false);
            _next.text = "CREATING...";
            SetMessage("", false);

            // A separate copy is trimmed, so the draft keeps the player's own spacing.
            var req = JsonUtility.FromJson<CreateCharacterRequest>(JsonUtility.ToJson(_d));
            req.name = req.name.Trim();
            req.nickname = (req.nickname ?? "").Trim();

            ApiResult<CharacterDto> res;
            // A thrown call becomes a normal failed result with a network_error code, so the
            // unlock below still runs for it.
            try { res = await _game.CreateCharacterAsync(req); }
            catch (System.Exception) { res = new ApiResult<CharacterDto> { ErrorCode = "network_error", ErrorMessage = "Could not reach the server." }; }

            // If the server reports that the character already exists, the existing one is loaded
            // and, if that succeeds, treated as the created character.
            if (!res.Ok && res.ErrorCode == "character_exists")
            {
                var existing = await _game.LoadMyCharacterAsync();
                if (existing.Ok) res = existing;
            }

            // Controls are unlocked before the result is examined, on both success and failure.
            _submitting = false;
            _next.SetEnabled(true);
            _back.SetEnabled(true);
            _next.text = "CREATE PLAYER";

            if (!res.Ok)
            {
                // Shows the server's message when it gives one, otherwise a generic retry text.
                SetMessage(res.ErrorMessage ?? "Could not create your player. Please try again.", true);
                return;
            }

            UiUtil.Req<Label>(_root, "success-name").text = res.Data.name.ToUpperInvariant();
            // The overlay is revealed in two steps: success-gone comes off now and success-hidden
            // 30 ms later. Completed fires 1.7 s after this point.
            _success.RemoveFromClassList("success-gone");
            _success.schedule.Execute(() => _success.RemoveFromClassList("success-hidden")).ExecuteLater(30);
            _success.schedule.Execute(() => Completed?.Invoke(res.Data)).ExecuteLater(1700);
        }
    }
}
