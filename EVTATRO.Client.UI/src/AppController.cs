/*
 * Runs the client's whole front end. At startup it builds the UI Toolkit document, waits for the
 * visual tree to bind and wires buttons and fields by element name. It then moves the player from
 * the landing page through the auth modal, player list and character creation to the dashboard.
 * Screens, modals and the overlay all fade through Show and Hide, which toggle a "hidden" class
 * for the fade and a "gone" class that takes the element out of layout. Auth flows check input
 * locally, set one shared busy flag, await the auth service and turn server error codes into field
 * messages. A login counts only once EnterGameAsync has loaded game data, settings and players.
 * Settings apply locally at once and go to the server only while logged in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using EVTATRO.Client.Net;
using Game.Contracts;
using Game.Core;

namespace EVTATRO.Client.UI
{
  /// <summary>
  /// Owns the API clients, the document and every long-lived element reference. Screens are rebuilt
  /// on each visit, but this controller and its fields last for the whole session.
  /// </summary>
  public sealed class AppController : MonoBehaviour
  {
    /// <summary>
    /// One client instance is shared by the auth service and the game API, so both use the same
    /// server address.
    /// </summary>
    private ApiClient _api;
    private AuthService _auth;
    private UIDocument _doc;
    private VisualElement _root, _landing, _players, _create, _dashboard, _overlay;
    private GameApi _game;
    private VisualElement _modalAuth, _modalHelp, _modalSettings, _activeModal;
    private Label _toast;
    /// <summary>
    /// The pending hide of the current toast. It is paused when a new toast arrives so an older
    /// timer cannot hide the newer text early.
    /// </summary>
    private IVisualElementScheduledItem _toastHide;
    /// <summary>
    /// Starts at -100 so the 20 second window never blocks the first notice. At startup
    /// realtimeSinceStartup is near 0, and 0 - (-100) = 100 is at least 20.
    /// </summary>
    private float _lastNetToast = -100f;
    /// <summary>
    /// Same idea for exception notices, which use a 15 second window.
    /// </summary>
    private float _lastErrToast = -100f;

    // Auth modal elements.
    private Button _tabLogin, _tabRegister, _btnLogin, _btnRegister;
    private VisualElement _formLogin, _formRegister, _notFound;
    private TextField _loginId, _loginPw, _regUser, _regEmail, _regPw, _regCode;
    private TextField _resetId, _resetCode, _resetPw;
    private VisualElement _formReset, _formRecovery;
    private Label _resetCodeErr, _resetPwErr, _resetMsg;
    private Label _recoveryTitle, _recoveryHint, _recoveryCodeLabel;
    private Button _btnReset, _btnRecoveryContinue, _btnRecoveryCopy;
    /// <summary>
    /// Action run by the recovery form's Continue button or by Enter while that form is showing.
    /// ShowRecovery replaces it each time.
    /// </summary>
    private Action _recoveryNext;
    private Label _loginMsg, _regMsg, _regUserErr, _regEmailErr, _regPwErr, _regCodeErr, _notFoundText;
    private Label _strLabel;
    /// <summary>
    /// The four password strength bar segments, found as "str-1" to "str-4" in WireAuth.
    /// </summary>
    private readonly VisualElement[] _strSegs = new VisualElement[4];
    /// <summary>
    /// One flag for login, register, reset and post-register sign-in. While it is set, every auth
    /// action and the Enter shortcut return early, so two requests never overlap.
    /// </summary>
    private bool _authBusy;
    private VisualElement _statusDot;
    private Label _statusText;
    /// <summary>
    /// Stops a new ping from starting while the previous one is still awaiting.
    /// </summary>
    private bool _pinging;

    // Settings modal elements.
    private TextField _setServer;
    private Slider _setVolume;
    private Toggle _setFullscreen;
    private DropdownField _setMode, _setRes;
    /// <summary>
    /// Kept in the same order as the size dropdown's choices. ApplyDisplayChoice maps a picked
    /// index back to a size through it.
    /// </summary>
    private List<Vector2Int> _resSizes;
    private Label _setStatus;
    private Slider _setMusic, _setSfx, _setCrowd;
    private Toggle _setMusicOn, _setSfxOn, _setCrowdOn;
    private Toggle _setNotify, _setReduce;
    private VisualElement _glowA, _glowB;
    private bool _glowFlip;
    /// <summary>
    /// The screen currently shown. SwitchTo compares against it and hides it when another screen
    /// takes over.
    /// </summary>
    private VisualElement _currentScreen;
    /// <summary>
    /// Set while EndSessionAsync runs, so repeated session-expired events lead to a single logout.
    /// </summary>
    private bool _endingSession;

    /// <summary>Settings modal tabs. The server tab is hidden.</summary>
    private static readonly string[] SettingTabs = { "volume", "sound", "display", "server" };
    /// <summary>Value labels re-read after ApplySettings sets sliders programmatically.</summary>
    private readonly List<Action> _settingPercents = new();

    /// <summary>
    /// Declared async void because Unity calls it as a message; an exception here is not returned
    /// to any caller.
    /// </summary>
    private async void Start()
    {
      _api = new ApiClient();
      _auth = new AuthService(_api);
      _game = new GameApi(_api);
      _api.NetworkProblem += () =>
      {
        // Example: a problem at 5 s shows a toast, one at 12 s is dropped (7 < 20), and one at 26
        // s shows again. Nothing shows before the root exists.
        if (_root == null || Time.realtimeSinceStartup - _lastNetToast < 20f) return;
        _lastNetToast = Time.realtimeSinceStartup;
        Toast("Connection problem. The game will keep trying.");
      };
      // Exceptions in the log get a short notice so the player knows something failed.
      Application.logMessageReceived += OnUnityLog;
      // The handler is skipped when already logged out, so a rejected call during logout does not
      // start a second end-of-session.
      _api.SessionExpired += () =>
      {
        // End the session hard: the token was rejected, so we log out and go back
        // to the landing screen instead of leaving a screen stuck on a dead session.
        if (_auth.IsLoggedIn) EndSessionAsync("Your session ended. Please log in again.");
      };

      // BuildDocument assigns the tree. The loop below then waits up to 30 frames for the root to
      // get children.
      BuildDocument();
      // UIDocument binds its visual tree on the first frame, not instantaneously:
      // Q() on a freshly assigned document throws, so wait until it has children.
      for (var i = 0; i < 30 && (_doc.rootVisualElement == null || _doc.rootVisualElement.childCount == 0); i++)
        await Awaitable.NextFrameAsync();
      // After 30 frames the loop stops waiting and the code continues whether or not the tree has
      // bound.
      var ui = _doc.rootVisualElement;
      _root = ui.Q("root");
      // Returning here leaves nothing wired. No buttons, modals or timers exist after this point.
      if (_root == null) { Debug.LogError("[EVTATRO] UI root not found. Is Resources/EVTATRO/UI/Main.uxml present?"); return; }
      _root.style.flexGrow = 1;
      Audio.UiSounds.Attach(_root);
      DisplayPrefs.Apply();                                   // restore saved display mode
      // Every second the saved display mode is applied again.
      _root.schedule.Execute(DisplayPrefs.Enforce).Every(1000); // hold it if the OS strips fullscreen
      Audio.AudioManager.Music(Audio.MusicId.Menu);
      // Wire must finish before the intro ends, because OpenAuth uses the tab, form and field
      // references that Wire sets.
      Wire();
      // The opening plays over the landing first; the auth modal opens on the login tab when it
      // finishes, after Wire has found every element it uses.
      var intro = new IntroScreen();
      // The intro is added last, so it sits on top of the landing screen until it finishes.
      intro.Finished += () => OpenAuth(startOnLogin: true);
      _root.Add(intro);
    }

    private static void QuitGame() => Application.Quit();

    // ----------------------------------------------------------------- helpers
    private void BuildDocument()
    {
      // The main layout is loaded by resource path. Without it the method stops, and Start's wait
      // loop finds no children.
      var uxml = Resources.Load<VisualTreeAsset>("EVTATRO/UI/Main");
      if (uxml == null) { Debug.LogError("[EVTATRO] Missing Resources/EVTATRO/UI/Main.uxml"); return; }
      // If no saved panel settings asset exists, one is built in code. It scales against
      // 1920x1080, and match 0.5 weighs width and height equally.
      var settings = Resources.Load<PanelSettings>("EVTATRO/UI/EVTATROPanelSettings");
      if (settings == null)
      {
        settings = ScriptableObject.CreateInstance<PanelSettings>();
        settings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
        settings.referenceResolution = new Vector2Int(1920, 1080);
        settings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
        settings.match = 0.5f;
        settings.themeStyleSheet = Resources.Load<ThemeStyleSheet>("EVTATRO/UI/EVTATROTheme");
      }

      var go = new GameObject("EVTATRO_UI");
      // Passing false keeps the child's local transform instead of preserving its world position.
      go.transform.SetParent(transform, false);
      // UIDocument forks a visual-tree copy at OnEnable; binding a tree
      // afterwards leaves rootVisualElement null. Disabled at creation,
      // assigned, then enabled, so the document binds the assigned tree.
      go.SetActive(false);
      _doc = go.AddComponent<UIDocument>();
      _doc.panelSettings = settings;
      _doc.visualTreeAsset = uxml;
      go.SetActive(true);
    }

    /// <summary>
    /// Read from the tab's class rather than a separate flag, so ShowForm's class toggles are the
    /// only record of which tab is active.
    /// </summary>
    private bool IsLoginTab => _tabLogin.ClassListContains("tab-active");

    // ------------------------------------------------------------------ wiring
    private void Wire()
    {
      // Later lines call methods on these elements directly, so each named screen must exist in
      // the layout.
      _landing = _root.Q("screen-landing");
      _players = _root.Q("screen-players");
      _create = _root.Q("screen-create");
      _dashboard = _root.Q("screen-dashboard");
      // The landing screen counts as current from the start, so the first SwitchTo hides it.
      _currentScreen = _landing;

      _overlay = _root.Q("overlay");
      _modalAuth = _root.Q("modal-auth");
      _modalHelp = _root.Q("modal-help");
      _modalSettings = _root.Q("modal-settings");
      _toast = _root.Q<Label>("toast");
      ScrollArrows.AttachAll(_modalHelp);

      _glowA = _root.Q("glow-a");
      _glowB = _root.Q("glow-b");
      // Brand mark: the logo is vector-drawn on its own mark element.
      foreach (var logoMark in _root.Query(className: "brand-mark").ToList())
      {
        logoMark.Clear();
        logoMark.style.backgroundColor = Color.clear;
        logoMark.style.width = logoMark.style.height = 52;
        logoMark.Add(new LogoMark(52));
      }
      // Inserted at index 0, so the backdrop draws behind every other child of the root.
      _root.Insert(0, new PitchBackdrop());
      // The null-conditional skips the ball art when the layout has no "player-art" element.
      _root.Q("player-art")?.Add(new BallArt { style = { flexGrow = 1 } });

      // Parked screens start hidden and gone so they cannot catch the landing page's clicks.
      _players.AddToClassList("screen-hidden");
      _players.AddToClassList("screen-gone");
      _dashboard.AddToClassList("screen-hidden");
      _dashboard.AddToClassList("screen-gone");
      // The overlay and all three modals also start out of layout, so nothing covers the landing
      // page.
      _overlay.AddToClassList("overlay-gone");
      foreach (var modal in new[] { _modalAuth, _modalHelp, _modalSettings })
        modal.AddToClassList("modal-gone");

      // Each named button gets its handler through Click, which logs and skips buttons that are
      // not found.
      Click("btn-play", () => OpenAuth(true));
      DiscordLink.Attach(_root.Q<Button>("btn-discord"));
      DiscordLink.Attach(_root.Q<Button>("landing-discord"));
      Click("btn-help", OpenSupport);
      Click("btn-settings", OpenSettings);
      Click("landing-help", OpenSupport);
      Click("landing-settings", OpenSettings);
      Click("btn-exit", QuitGame);
      Click("landing-exit", QuitGame);

      _statusDot = _root.Q("status-dot");
      _statusText = _root.Q<Label>("status-text");

      Click("auth-close", CloseModal);
      Click("help-close", CloseModal);
      Click("settings-close", CloseModal);
      // The overlay closes the modal only when the press lands on the overlay itself. Presses
      // inside the modal have a child as their target and are ignored.
      _overlay.RegisterCallback<PointerDownEvent>(e => { if (e.target == _overlay) CloseModal(); });
      // TrickleDown lets the root see Escape and Enter before a focused text field handles the
      // key.
      _root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

      WireAuth();
      WireSettings();

      // The server light is checked right away and then every 15 s. The background glows move
      // every 9 s, starting after 200 ms.
      _root.schedule.Execute(Ping).Every(15000).StartingIn(0);
      _root.schedule.Execute(DriftGlows).Every(9000).StartingIn(200);
    }

    private void Click(string name, Action action)
    {
      // A missing button gives a warning and is skipped, so one absent element does not stop the
      // rest of the wiring.
      var b = _root.Q<Button>(name);
      if (b == null) { Debug.LogWarning($"[EVTATRO] Missing button {name}"); return; }
      b.clicked += action;
    }

    // ------------------------------------------------------------- modal/toast
    private static void Show(VisualElement el, string hidden, string gone)
    {
      // Removing gone first puts the element back into layout while it is still hidden, which
      // gives the fade a start state.
      el.RemoveFromClassList(gone);
      // The hidden class is removed a frame or so after gone, so the element is laid out first and
      // the fade-in transition actually runs. Gone is removed again then, in case an earlier Hide's
      // delay ended in between and still saw the element hidden.
      el.schedule.Execute(() => { el.RemoveFromClassList(gone); el.RemoveFromClassList(hidden); }).ExecuteLater(30);
    }

    private static void Hide(VisualElement el, string hidden, string gone, long delayMs = 300)
    {
      // The hidden class goes on at once, which starts the fade-out.
      el.AddToClassList(hidden);
      // After the delay, gone is added only if the element is still hidden. A Show that ran in
      // between keeps it in layout.
      el.schedule.Execute(() => { if (el.ClassListContains(hidden)) el.AddToClassList(gone); }).ExecuteLater(delayMs);
    }

    private void OpenModal(VisualElement modal)
    {
      // Only one modal is active at a time. A different open modal is removed at once, without a
      // fade.
      if (_activeModal != null && _activeModal != modal)
      { _activeModal.AddToClassList("modal-hidden"); _activeModal.AddToClassList("modal-gone"); }
      _activeModal = modal;
      Audio.AudioManager.Play(Audio.Sfx.UiOpen, 0.8f);
      Show(_overlay, "overlay-hidden", "overlay-gone");
      Show(modal, "modal-hidden", "modal-gone");
    }

    private void CloseModal()
    {
      // _activeModal is cleared before hiding, so a second close, for example Escape right after a
      // click, returns here.
      if (_activeModal == null) return;
      var modal = _activeModal;
      _activeModal = null;
      Audio.AudioManager.Play(Audio.Sfx.UiClose, 0.7f);
      // The modal hides after 240 ms and the overlay after 260 ms, so the overlay leaves layout
      // last.
      Hide(modal, "modal-hidden", "modal-gone", 240);
      Hide(_overlay, "overlay-hidden", "overlay-gone", 260);
    }

    private void OnKeyDown(KeyDownEvent e)
    {
      // StopPropagation keeps the Escape key from reaching anything below the root.
      if (e.keyCode == KeyCode.Escape && _activeModal != null)
      { CloseModal(); e.StopPropagation(); return; }

      // Enter is handled only in the auth modal and only while no auth request is running.
      if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && _activeModal == _modalAuth && !_authBusy)
      {
        // The visible form decides the action, checked in this order: recovery, then reset, then
        // the active tab.
        if (!_formRecovery.ClassListContains("form-hidden")) _recoveryNext?.Invoke();
        else if (!_formReset.ClassListContains("form-hidden")) DoResetAsync();
        else if (IsLoginTab) DoLoginAsync();
        else DoRegisterAsync();
        e.StopPropagation();
      }
    }

    /// <summary>
    /// The default 2600 ms is how long the text stays before the toast-hidden class returns.
    /// </summary>
    private void Toast(string text, long ms = 2600)
    {
      _toast.text = text;
      Audio.AudioManager.Play(Audio.Sfx.UiNotify, 0.8f);
      _toast.RemoveFromClassList("toast-hidden");
      // A toast already showing has its hide timer paused. Only the newest timer hides the label.
      _toastHide?.Pause();
      _toastHide = _toast.schedule.Execute(() => _toast.AddToClassList("toast-hidden"));
      _toastHide.ExecuteLater(ms);
    }

    private void DriftGlows()
    {
      // Each call moves the glows between two positions. Glow A goes between (0,0) and (160,90),
      // and glow B between (0,0) and (-140,-80).
      _glowFlip = !_glowFlip;
      _glowA.style.translate = new Translate(_glowFlip ? 160 : 0, _glowFlip ? 90 : 0);
      _glowB.style.translate = new Translate(_glowFlip ? -140 : 0, _glowFlip ? -80 : 0);
    }

    // ------------------------------------------------------------------ server
    private async void Ping()
    {
      // The schedule can fire before the auth service exists. The flag drops a ping while another
      // is still in flight.
      if (_pinging || _auth == null) return;
      _pinging = true;
      bool online;
      // Any exception from the ping counts as offline, so the light still updates.
      try { online = await _auth.PingAsync(); }
      catch { online = false; }
      _pinging = false;
      // The status elements are optional. If the dot is absent, the result is discarded.
      if (_statusDot == null) return;
      // Both state classes are removed first, so exactly one is present afterwards.
      _statusDot.RemoveFromClassList("status-dot-online");
      _statusDot.RemoveFromClassList("status-dot-offline");
      _statusDot.AddToClassList(online ? "status-dot-online" : "status-dot-offline");
      _statusText.text = online ? "SERVER ONLINE" : "SERVER OFFLINE";
    }

    // --------------------------------------------------------------- auth UI
    private void WireAuth()
    {
      _tabLogin = _root.Q<Button>("tab-login");
      _tabRegister = _root.Q<Button>("tab-register");
      _formLogin = _root.Q("form-login");
      _formRegister = _root.Q("form-register");
      _formReset = _root.Q("form-reset");
      _formRecovery = _root.Q("form-recovery");
      _resetId = _root.Q<TextField>("reset-id");
      _resetCode = _root.Q<TextField>("reset-code");
      _resetPw = _root.Q<TextField>("reset-password");
      _resetCodeErr = _root.Q<Label>("reset-code-err");
      _resetPwErr = _root.Q<Label>("reset-password-err");
      _resetMsg = _root.Q<Label>("reset-message");
      _recoveryTitle = _root.Q<Label>("recovery-title");
      _recoveryHint = _root.Q<Label>("recovery-hint");
      _recoveryCodeLabel = _root.Q<Label>("recovery-code");
      _btnReset = _root.Q<Button>("btn-reset");
      _btnRecoveryContinue = _root.Q<Button>("btn-recovery-continue");
      _btnRecoveryCopy = _root.Q<Button>("btn-recovery-copy");
      _notFound = _root.Q("login-notfound");
      _notFoundText = _root.Q<Label>("notfound-text");
      _loginId = _root.Q<TextField>("login-identifier");
      _loginPw = _root.Q<TextField>("login-password");
      _regUser = _root.Q<TextField>("reg-username");
      _regEmail = _root.Q<TextField>("reg-email");
      _regPw = _root.Q<TextField>("reg-password");
      _regCode = _root.Q<TextField>("reg-code");
      _regCodeErr = _root.Q<Label>("reg-code-err");
      _loginMsg = _root.Q<Label>("login-message");
      _regMsg = _root.Q<Label>("register-message");
      _regUserErr = _root.Q<Label>("reg-username-err");
      _regEmailErr = _root.Q<Label>("reg-email-err");
      _regPwErr = _root.Q<Label>("reg-password-err");
      _strLabel = _root.Q<Label>("str-label");
      // Fills the four segment slots from elements named "str-1" to "str-4".
      for (var i = 0; i < 4; i++) _strSegs[i] = _root.Q("str-" + (i + 1));
      _btnLogin = _root.Q<Button>("btn-login");
      _btnRegister = _root.Q<Button>("btn-register");

      _tabLogin.clicked += () => SwitchTab(true);
      _tabRegister.clicked += () => SwitchTab(false);
      Click("btn-switch-register", () => SwitchTab(false));
      Click("btn-switch-login", () => SwitchTab(true));
      Click("btn-goto-register", GoToRegisterFromNotFound);
      // The login field's text is carried over to the reset form. ShowForm then focuses the code
      // field instead of the empty id field.
      Click("btn-forgot", () => { _resetId.value = _loginId.value; ShowForm("reset"); });
      Click("btn-reset-back", () => SwitchTab(true));
      // The returned Awaitable is discarded. The method handles its own errors through ApiResult.
      _btnReset.clicked += () => DoResetAsync();
      _btnRecoveryContinue.clicked += () => _recoveryNext?.Invoke();
      // The button text changes to confirm the copy. ShowRecovery sets it back for the next code.
      _btnRecoveryCopy.clicked += () => { GUIUtility.systemCopyBuffer = _recoveryCodeLabel.text; _btnRecoveryCopy.text = "COPIED"; };
      // Each edit is reformatted into dashed groups as the player types.
      _resetCode.RegisterValueChangedCallback(e => FormatRecoveryInput(e.newValue));
      _resetPw.RegisterValueChangedCallback(_ =>
      { _resetPw.RemoveFromClassList("field-invalid"); _resetPwErr.text = ""; SetMsg(_resetMsg, "", null); });
      _btnLogin.clicked += () => DoLoginAsync();
      _btnRegister.clicked += () => DoRegisterAsync();

      // Typing in either login field clears the stale not-found panel or message.
      _loginId.RegisterValueChangedCallback(_ => { HideNotFound(); SetMsg(_loginMsg, "", null); });
      _loginPw.RegisterValueChangedCallback(_ => { _loginPw.RemoveFromClassList("field-invalid"); SetMsg(_loginMsg, "", null); });

      _regUser.RegisterValueChangedCallback(e => ValidateUsernameLive(e.newValue));
      _regEmail.RegisterValueChangedCallback(e => ValidateEmailLive(e.newValue));
      _regPw.RegisterValueChangedCallback(e => UpdateStrength(e.newValue));
      // The access code is reformatted live, like the recovery code but with three groups.
      _regCode.RegisterValueChangedCallback(e => FormatAccessCode(e.newValue));
    }

    private void OpenAuth(bool startOnLogin)
    {
      // The tab is set before the modal opens, so the right form is already visible when the fade
      // starts.
      SwitchTab(startOnLogin);
      OpenModal(_modalAuth);
      var focus = startOnLogin ? _loginId : _regUser;
      // The 120 ms delay runs after Show's 30 ms class removal, so focus goes to a field that is
      // already displayed.
      _root.schedule.Execute(() => focus.Focus()).ExecuteLater(120);
    }

    private void SwitchTab(bool login) => ShowForm(login ? "login" : "register");

    private void ShowForm(string which)
    {
      // Accepts "login", "register", "reset" or "recovery". Any other value hides all four forms
      // and the tab row.
      var login = which == "login";
      var register = which == "register";
      _tabLogin.EnableInClassList("tab-active", login);
      _tabRegister.EnableInClassList("tab-active", register);
      _formLogin.EnableInClassList("form-hidden", !login);
      _formRegister.EnableInClassList("form-hidden", !register);
      _formReset.EnableInClassList("form-hidden", which != "reset");
      _formRecovery.EnableInClassList("form-hidden", which != "recovery");
      // The tab row shows only for login and register. Reset and recovery hide it, so the player
      // leaves them through the forms' own buttons.
      _tabLogin.parent.style.display = (login || register) ? DisplayStyle.Flex : DisplayStyle.None;
      // Reset focuses the id field when it is empty and the code field otherwise. Recovery focuses
      // nothing.
      var focus = login ? (Focusable)_loginId : register ? _regUser
          : which == "reset" ? (string.IsNullOrEmpty(_resetId.value) ? (Focusable)_resetId : _resetCode)
          : null;
      if (focus != null) _root.schedule.Execute(() => focus.Focus()).ExecuteLater(60);
    }

    private void ShowRecovery(string title, string hint, string code, Action next)
    {
      // Fills the one recovery form used after both registration and password reset. Only the text
      // and the next action differ.
      _recoveryTitle.text = title;
      _recoveryHint.text = hint;
      _recoveryCodeLabel.text = code;
      // The copy button label is reset in case an earlier code had set it to COPIED.
      _btnRecoveryCopy.text = "COPY CODE";
      _recoveryNext = next;
      ShowForm("recovery");
    }

    private void FormatRecoveryInput(string raw)
    {
      var clean = new StringBuilder();
      // Only ASCII letters and digits are kept, upper-cased. Dashes typed by the player are
      // dropped and re-added below.
      foreach (var ch in raw ?? "")
        if (char.IsLetterOrDigit(ch) && ch < 128) clean.Append(char.ToUpperInvariant(ch));
      // At most 16 characters, which makes four groups of four.
      if (clean.Length > 16) clean.Length = 16;
      var c = clean.ToString();
      var f = "";
      // Example: "ab12cd34ef" becomes "AB12CD34EF" and then "AB12-CD34-EF".
      for (var i = 0; i < c.Length; i += 4)
        f += (i > 0 ? "-" : "") + c.Substring(i, Math.Min(4, c.Length - i));
      // Set without notify so the change does not call this method again. It is set only when the
      // text actually changed.
      if (f != raw) _resetCode.SetValueWithoutNotify(f);
      _resetCode.RemoveFromClassList("field-invalid");
      _resetCodeErr.text = "";
    }

    /// <summary>
    /// Changes the password using the player's recovery code. On success the other
    /// logins end and a new recovery code replaces the one that was used.
    /// </summary>
    private async Awaitable DoResetAsync()
    {
      // A second trigger, by click or Enter, returns while a request is running.
      if (_authBusy) return;
      var id = _resetId.value.Trim();
      var code = _resetCode.value.Trim();
      var pw = _resetPw.value;

      // All three checks run before any return, so every invalid field is marked in one pass.
      var idOk = id.Length > 0;
      // FormatRecoveryInput already produces this shape, so a complete code passes and a short one
      // fails.
      var codeOk = Regex.IsMatch(code, @"^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");
      var pwOk = AccountRules.IsValidPassword(pw);

      if (!idOk) { _resetId.AddToClassList("field-invalid"); SetMsg(_resetMsg, "Enter your username or email.", "error"); }
      if (!codeOk) { _resetCode.AddToClassList("field-invalid"); _resetCodeErr.text = "Enter your recovery code: XXXX-XXXX-XXXX-XXXX."; }
      // The "8-128" wording states what AccountRules.IsValidPassword checks here.
      if (!pwOk) { _resetPw.AddToClassList("field-invalid"); _resetPwErr.text = "Password must be 8-128 characters."; }
      if (!idOk || !codeOk || !pwOk) return;

      SetMsg(_resetMsg, "", null);
      SetBusy(_btnReset, true, "RESET PASSWORD", "RESETTING...");
      ApiResult<ResetPasswordResponse> r;
      // The finally clears the busy state even if the request throws.
      try { r = await _auth.ResetPasswordAsync(id, code, pw); }
      finally { SetBusy(_btnReset, false, "RESET PASSWORD", "RESETTING..."); }

      if (r.Ok && r.Data != null)
      {
        // The code is cleared without notify, so FormatRecoveryInput does not run. The password
        // fields are cleared normally, which also clears their messages.
        _loginId.value = id; _loginPw.value = ""; _resetPw.value = ""; _resetCode.SetValueWithoutNotify("");
        // The new code is shown before the login tab. Its Continue action switches to login with a
        // success message.
        ShowRecovery("PASSWORD CHANGED",
            "Your password was changed and your other logins were ended. This is your NEW recovery code - the old one no longer works. Write it down or take a screenshot.",
            r.Data.recoveryCode,
            () => { SwitchTab(true); SetMsg(_loginMsg, "Password changed. Log in with your new password.", "ok"); });
        return;
      }
      // Known codes mark the field they concern. A network error adds a hint to check the server
      // address.
      switch (r.ErrorCode)
      {
        case "invalid_reset": _resetCode.AddToClassList("field-invalid"); _resetCodeErr.text = r.ErrorMessage; break;
        case "weak_password": _resetPw.AddToClassList("field-invalid"); _resetPwErr.text = r.ErrorMessage; break;
        case "network_error": SetMsg(_resetMsg, r.ErrorMessage + " Check the server address in Settings.", "error"); break;
        default: SetMsg(_resetMsg, r.ErrorMessage, "error"); break;
      }
    }

    private static void SetMsg(Label label, string text, string kind)
    {
      // A null text is shown as empty.
      label.text = text ?? "";
      // A sound plays only when there is text. Clearing a message is silent whatever its kind.
      if (kind == "error" && !string.IsNullOrEmpty(text)) Audio.AudioManager.Play(Audio.Sfx.UiError, 0.8f);
      else if (kind == "ok" && !string.IsNullOrEmpty(text)) Audio.AudioManager.Play(Audio.Sfx.UiSuccess, 0.8f);
      // A null kind removes both classes, which gives a neutral message.
      label.EnableInClassList("message-error", kind == "error");
      label.EnableInClassList("message-ok", kind == "ok");
    }

    private void SetBusy(Button b, bool busy, string idleText, string busyText)
    {
      // The shared flag follows whichever button is passed, so only one auth action runs at a
      // time.
      _authBusy = busy;
      b.text = busy ? busyText : idleText;
      b.SetEnabled(!busy);
    }

    private void HideNotFound()
    {
      // Returns when the panel is already hidden, so the class is not added twice.
      if (_notFound.ClassListContains("notfound-hidden")) return;
      _notFound.AddToClassList("notfound-hidden");
    }

    private void GoToRegisterFromNotFound()
    {
      // Text with "@" goes to the email field. Otherwise it goes to the username field only if it
      // is a valid username, and if not, neither field is filled.
      var id = _loginId.value.Trim();
      HideNotFound();
      SwitchTab(false);
      if (id.Contains("@")) _regEmail.value = id;
      else if (AccountRules.IsValidUsername(id)) _regUser.value = id;
    }

    private async Awaitable DoLoginAsync()
    {
      if (_authBusy) return;
      // The identifier is trimmed but the password is not, so spaces in a password count.
      var id = _loginId.value.Trim();
      var pw = _loginPw.value;
      // The not-found panel is hidden before checks, so it never stays next to a new error.
      HideNotFound();
      if (id.Length == 0) { SetMsg(_loginMsg, "Enter your username or email.", "error"); return; }
      if (pw.Length == 0) { SetMsg(_loginMsg, "Enter your password.", "error"); return; }
      SetMsg(_loginMsg, "", null);
      SetBusy(_btnLogin, true, "LOG IN", "SIGNING IN...");

      ApiResult<AuthResponse> r;
      string sessionError = null;
      try
      {
        r = await _auth.LoginAsync(id, pw);
        // Game data loads inside the try, so the button stays busy until the player list is ready.
        if (r.Ok) sessionError = await EnterGameAsync();
      }
      finally { SetBusy(_btnLogin, false, "LOG IN", "SIGNING IN..."); }

      // Success needs both a login and a loaded session. Only then is the password cleared and the
      // modal closed.
      if (r.Ok && sessionError == null)
      {
        _loginPw.value = "";
        CloseModal();
        return;
      }
      // The server accepted the login but game data did not load. Logging out keeps the client
      // from staying half signed in.
      if (r.Ok)
      {
        // The game data did not load, so the login is undone.
        await _auth.LogoutAsync();
        SetMsg(_loginMsg, sessionError + " Please try again.", "error");
        return;
      }

      switch (r.ErrorCode)
      {
        case "account_not_found":
          // The not-found panel quotes the entered identifier and links to registration.
          _notFoundText.text = $"No account found for \"{id}\". Create one to get started.";
          _notFound.RemoveFromClassList("notfound-hidden");
          break;
        case "invalid_credentials":
          _loginPw.AddToClassList("field-invalid");
          SetMsg(_loginMsg, "Incorrect password. Try again.", "error");
          break;
        case "network_error":
          SetMsg(_loginMsg, r.ErrorMessage + " Check the server address in Settings.", "error");
          break;
        default:
          SetMsg(_loginMsg, r.ErrorMessage, "error");
          break;
      }
    }

    private bool ValidateUsernameLive(string v)
    {
      // An empty field is not marked while typing, but the return value is false, so registration
      // still treats it as invalid.
      var ok = v.Length == 0 || AccountRules.IsValidUsername(v);
      _regUser.EnableInClassList("field-invalid", !ok);
      _regUserErr.text = ok ? "" : "Username: 3-20 characters: letters, numbers or underscore.";
      return ok && v.Length > 0;
    }

    private bool ValidateEmailLive(string v)
    {
      // The email is trimmed before validation, so stray spaces at either end are not flagged.
      var ok = v.Length == 0 || AccountRules.IsValidEmail(v.Trim());
      _regEmail.EnableInClassList("field-invalid", !ok);
      _regEmailErr.text = ok ? "" : "Enter a valid email address.";
      return ok && v.Length > 0;
    }

    private void UpdateStrength(string pw)
    {
      // Feedback only; length is the real rule.
      var score = 0;
      // Example: "Abcdefgh1" has length 9, so +1. Lower and upper together give +1, and a digit
      // with letters gives +1, for a score of 3 (GOOD).
      if (pw.Length >= 8) score++;
      if (pw.Length >= 12) score++;
      bool lower = false, upper = false, digit = false, other = false;
      foreach (var ch in pw)
      {
        if (char.IsLower(ch)) lower = true;
        else if (char.IsUpper(ch)) upper = true;
        else if (char.IsDigit(ch)) digit = true;
        else other = true;
      }
      if (lower && upper) score++;
      if (digit && (other || lower || upper)) score++;    // a digit mixed with letters or symbols
      // Passwords under 8 characters are capped at 1 (WEAK), even with mixed character kinds.
      // "abc1" scores 1.
      if (pw.Length < 8) score = Math.Min(score, 1);
      score = Mathf.Clamp(score, 0, 4);
      // An empty password shows no segments and no label.
      if (pw.Length == 0) score = 0;

      var colors = new[] { "seg-weak", "seg-fair", "seg-good", "seg-strong" };
      string[] texts = { "WEAK", "FAIR", "GOOD", "STRONG" };
      for (var i = 0; i < 4; i++)
      {
        foreach (var c in colors) _strSegs[i].RemoveFromClassList(c);
        // Every filled segment takes the color of the overall score. At 3, segments 1 to 3 are all
        // "seg-good".
        if (i < score) _strSegs[i].AddToClassList(colors[Math.Max(score - 1, 0)]);
      }
      _strLabel.text = score == 0 ? "" : texts[score - 1];
      // The error follows the real rule, so a WEAK bar does not mean the password is invalid.
      _regPw.EnableInClassList("field-invalid", pw.Length > 0 && !AccountRules.IsValidPassword(pw));
      _regPwErr.text = pw.Length > 0 && !AccountRules.IsValidPassword(pw) ? "Password must be 8-128 characters." : "";
    }

    private void FormatAccessCode(string raw)
    {
      // Letters and digits only (any case), max 12, XXXX-XXXX-XXXX.
      var clean = new System.Text.StringBuilder();
      foreach (var ch in raw ?? "")
        if (char.IsLetterOrDigit(ch) && ch < 128) clean.Append(char.ToUpperInvariant(ch));
      // Capped at 12 characters. Example: "abcd12345" becomes "ABCD-1234-5".
      if (clean.Length > 12) clean.Length = 12;
      var c = clean.ToString();
      var f = c.Length > 8 ? c.Substring(0, 4) + "-" + c.Substring(4, 4) + "-" + c.Substring(8)
            : c.Length > 4 ? c.Substring(0, 4) + "-" + c.Substring(4) : c;
      // Set without notify so the change does not re-enter this handler.
      if (f != raw) _regCode.SetValueWithoutNotify(f);
      // Any edit clears the code's error, even while the code is still incomplete.
      _regCode.EnableInClassList("field-invalid", false);
      _regCodeErr.text = "";
    }

    private async Awaitable DoRegisterAsync()
    {
      // Ignored while another auth request is running.
      if (_authBusy) return;
      var user = _regUser.value.Trim();
      var email = _regEmail.value.Trim();
      var pw = _regPw.value;

      // The live validators run again so the error labels reflect the final values.
      var u = ValidateUsernameLive(user);
      var e = ValidateEmailLive(email);
      var p = AccountRules.IsValidPassword(pw);
      var code = _regCode.value.Trim();
      var c = Regex.IsMatch(code, @"^[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$");

      if (!c) { _regCodeErr.text = "Enter your access code: XXXX-XXXX-XXXX."; _regCode.AddToClassList("field-invalid"); }
      // An empty field has no live message, so a specific prompt is set here.
      if (!u && user.Length == 0) _regUserErr.text = "Choose a username.";
      if (!e && email.Length == 0) _regEmailErr.text = "Enter your email address.";
      if (!p) { _regPwErr.text = "Password must be 8-128 characters."; _regPw.AddToClassList("field-invalid"); }
      // One summary message is shown only after each field has been marked.
      if (!u || !e || !p || !c) { SetMsg(_regMsg, "Please fix the highlighted fields.", "error"); return; }

      SetMsg(_regMsg, "", null);
      SetBusy(_btnRegister, true, "CREATE ACCOUNT", "CREATING...");
      ApiResult<RegisterResponse> r;
      // The finally clears the busy state even if the request throws.
      try { r = await _auth.RegisterAsync(user, email, pw, code); }
      finally { SetBusy(_btnRegister, false, "CREATE ACCOUNT", "CREATING..."); }

      if (r.Ok)
      {
        // The password field is cleared, but the password stays in a local and the closure below
        // captures it for the follow-up sign-in.
        _regPw.value = "";
        // If the response has no data, an empty code is shown.
        var recovery = r.Data?.recoveryCode ?? "";
        ShowRecovery("SAVE YOUR RECOVERY CODE",
            "This is the ONLY way to reset your password if you forget it. Write it down or take a screenshot - it is shown just once.",
            recovery,
            () => ContinueAfterRegisterAsync(user, pw));
        return;
      }
      // Server errors that concern a field mark that field. The two access-code errors share one
      // branch.
      switch (r.ErrorCode)
      {
        case "username_taken":
          _regUser.AddToClassList("field-invalid");
          _regUserErr.text = "That username is already taken.";
          break;
        case "email_taken":
          _regEmail.AddToClassList("field-invalid");
          _regEmailErr.text = "An account with this email already exists. Try logging in.";
          break;
        case "invalid_access_code":
        case "access_code_used":
          _regCodeErr.text = r.ErrorMessage;
          _regCode.AddToClassList("field-invalid");
          break;
        case "invalid_username":
          _regUserErr.text = r.ErrorMessage;
          _regUser.AddToClassList("field-invalid");
          break;
        case "invalid_email":
          _regEmailErr.text = r.ErrorMessage;
          _regEmail.AddToClassList("field-invalid");
          break;
        case "weak_password":
          _regPwErr.text = r.ErrorMessage;
          _regPw.AddToClassList("field-invalid");
          break;
        case "network_error":
          SetMsg(_regMsg, r.ErrorMessage + " Check the server address in Settings.", "error");
          break;
        default:
          SetMsg(_regMsg, r.ErrorMessage, "error");
          break;
      }
    }

    private async Awaitable ContinueAfterRegisterAsync(string user, string pw)
    {
      // Guards against a double Continue while the sign-in runs.
      if (_authBusy) return;
      SetBusy(_btnRecoveryContinue, true, "I HAVE SAVED IT - CONTINUE", "SIGNING IN...");
      string sessionError;
      try
      {
        var l = await _auth.LoginAsync(user, pw);
        // A null result means both the login and the game data load succeeded. Otherwise it holds
        // the first error message.
        sessionError = l.Ok ? await EnterGameAsync() : l.ErrorMessage ?? "Could not sign in.";
      }
      finally { SetBusy(_btnRecoveryContinue, false, "I HAVE SAVED IT - CONTINUE", "SIGNING IN..."); }

      if (sessionError == null)
      {
        CloseModal();
        return;
      }
      // On any failure the client logs out and moves to the login tab with the username filled in.
      // The account exists, so the message kind is "ok".
      await _auth.LogoutAsync();
      _loginId.value = user;
      _loginPw.value = "";
      SwitchTab(true);
      SetMsg(_loginMsg, "Account created. " + sessionError + " Log in to continue.", "ok");
    }

    // ------------------------------------------------------------------ screens
    private void SwitchTo(VisualElement target)
    {
      // Switching to the current screen does nothing, so no sound or music change plays.
      if (_currentScreen == target) return;
      Audio.AudioManager.Play(Audio.Sfx.UiWhoosh, 0.6f);
      // The dashboard plays hub music. Every other screen plays menu music.
      Audio.AudioManager.Music(target == _dashboard ? Audio.MusicId.Hub : Audio.MusicId.Menu);
      // The old screen fades over 360 ms while the new one fades in.
      if (_currentScreen != null) Hide(_currentScreen, "screen-hidden", "screen-gone", 360);
      _currentScreen = target;
      Show(target, "screen-hidden", "screen-gone");
    }

    /// <summary>
    /// Loads server-owned game data before any player or team screen appears,
    /// then applies the player's saved settings and shows the player list.
    /// </summary>
    private async Awaitable<string> EnterGameAsync()
    {
      // Returns null on success, otherwise a message the caller shows. Game data loads first and
      // settings next, and the player list comes last.
      var data = await _game.LoadGameDataAsync(false);
      if (!data.Ok) return data.ErrorMessage ?? "Could not load game data.";
      await ApplyServerSettingsAsync();
      return await ShowPlayersAsync();
    }

    private async Awaitable<string> ShowPlayersAsync()
    {
      // A new select screen with new handlers is built on each visit, using the shared players
      // host.
      var r = await _game.LoadPlayersAsync();
      if (!r.Ok || r.Data == null) return r.ErrorMessage ?? "Could not load your players.";
      var screen = new PlayerSelectScreen(_players, r.Data, _auth.Account?.username ?? "");
      screen.LogoutRequested += () => LogoutAsync();
      screen.PlaySlot += slot => PlayAsync(slot);
      SwitchTo(_players);
      return null;
    }

    private static VisualElement Instantiate(string resource, VisualElement host)
    {
      // The host is cleared first, so the previous screen's elements are removed before the new
      // tree is cloned in.
      host.Clear();
      var uxml = Resources.Load<VisualTreeAsset>(resource);
      // If the asset is missing, the host is returned empty and the error is logged.
      if (uxml == null) { Debug.LogError($"[EVTATRO] Missing {resource}"); return host; }
      uxml.CloneTree(host);
      return host;
    }

    private async Awaitable PlayAsync(int slot)
    {
      // The slot must be selected on the server before its character or draft is loaded.
      var sel = await _game.SelectPlayerAsync(slot);
      if (!sel.Ok || sel.Data == null) { Toast(sel.ErrorMessage ?? "Could not open this player."); return; }

      if (sel.Data.hasCharacter)
      {
        var ch = await _game.LoadMyCharacterAsync();
        if (!ch.Ok) { Toast(ch.ErrorMessage ?? "Could not load your player."); return; }
        // The account flag is updated from the server's answer, which the screens receive through
        // _auth.Account.
        _auth.Account.hasCharacter = true;
        ShowDashboard(ch.Data);
      }
      else
      {
        _auth.Account.hasCharacter = false;
        // A failed draft load is not shown as an error. Creation starts with a null draft.
        var draft = await _game.LoadDraftAsync();
        ShowCreate(draft.Ok ? draft.Data : null);
      }
    }

    private async Awaitable BackToPlayersAsync()
    {
      // Failures become a toast, because no auth form is shown at this point.
      var msg = await ShowPlayersAsync();
      if (msg != null) Toast(msg);
    }

    private void ShowCreate(DraftDto draft)
    {
      // The creation layout is loaded into its host again on each visit.
      Instantiate("EVTATRO/UI/CharacterCreate", _create);
      var screen = new CharacterCreateScreen(_create, _game, _auth.Account, draft);
      screen.LogoutRequested += () => LogoutAsync();
      screen.BackRequested += () => BackToPlayersAsync();
      // Completing creation marks the account as having a character and goes straight to the
      // dashboard.
      screen.Completed += c => { _auth.Account.hasCharacter = true; ShowDashboard(c); };
      SwitchTo(_create);
    }

    private void ShowDashboard(CharacterDto character)
    {
      Instantiate("EVTATRO/UI/Dashboard", _dashboard);
      // The dashboard receives the loaded game data and the game API for its own requests.
      var screen = new DashboardScreen(_dashboard, _auth.Account, character, _game.Data, _game);
      screen.LogoutRequested += () => LogoutAsync();
      screen.SwitchPlayerRequested += () => BackToPlayersAsync();
      screen.SettingsRequested += OpenSettings;
      screen.ToastRequested += t => Toast(t);
      SwitchTo(_dashboard);
    }

    private void OnUnityLog(string message, string stack, LogType type)
    {
      // Unhandled exceptions get one short notice at most every 15 seconds,
      // so the player is told plainly that something did not load.
      if (type != LogType.Exception || _root == null || Time.realtimeSinceStartup - _lastErrToast < 15f) return;
      _lastErrToast = Time.realtimeSinceStartup;
      Toast("Something did not load correctly. Please try again.");
    }

    /// <summary>
    /// The log event is static, so the handler is removed when this object is destroyed.
    /// </summary>
    private void OnDestroy() =>
      Application.logMessageReceived -= OnUnityLog;

    /// <summary>
    /// Ends a rejected session: logs out, returns to the landing screen and tells
    /// the player why. Personal screens are cleared only after the fade finishes.
    /// </summary>
    private async Awaitable EndSessionAsync(string message)
    {
      // A second call while one is running returns at once.
      if (_endingSession) return;
      _endingSession = true;
      try
      {
        await LogoutAsync();
        // This toast replaces LogoutAsync's own "logged out" text with the reason.
        Toast(message);
      }
      finally { _endingSession = false; }
    }

    private async Awaitable LogoutAsync()
    {
      // The server logout is awaited before any local state is cleared.
      await _auth.LogoutAsync();
      _game.Clear();
      SwitchTo(_landing);
      // Screens are cleared after 500 ms, longer than the 360 ms hide, so content stays visible
      // while it fades out.
      _players.schedule.Execute(() => _players.Clear()).ExecuteLater(500);
      _create.schedule.Execute(() => _create.Clear()).ExecuteLater(500);
      _dashboard.schedule.Execute(() => _dashboard.Clear()).ExecuteLater(500);
      // Login fields are emptied, so the next player starts with a blank form.
      _loginId.value = "";
      _loginPw.value = "";
      SetMsg(_loginMsg, "", null);
      Toast("You have been logged out.");
    }

    // ------------------------------------------------------------- settings UI
    private void WireSettings()
    {
      // Must run after WireAuth only for the shared root. It queries the settings elements by
      // name.
      _setServer = _root.Q<TextField>("set-server");
      // The server address & status tab is hidden.
      _root.Q("set-tab-server").style.display = DisplayStyle.None;
      _setVolume = _root.Q<Slider>("set-volume");
      _setFullscreen = _root.Q<Toggle>("set-fullscreen");
      BuildDisplayControls();
      _setStatus = _root.Q<Label>("set-server-status");
      _setMusic = _root.Q<Slider>("set-music");
      _setSfx = _root.Q<Slider>("set-sfx");
      _setCrowd = _root.Q<Slider>("set-crowd");
      _setMusicOn = _root.Q<Toggle>("set-music-on");
      _setSfxOn = _root.Q<Toggle>("set-sfx-on");
      _setCrowdOn = _root.Q<Toggle>("set-crowd-on");
      _setNotify = _root.Q<Toggle>("set-notify");
      _setReduce = _root.Q<Toggle>("set-reduce");

      Click("btn-test-server", () => TestServerAsync());
      Click("btn-settings-save", SaveSettings);

      // Each tab button shows its own page.
      for (var i = 0; i < SettingTabs.Length; i++)
      {
        // Each lambda gets its own copy of the index, so each tab button opens its own page.
        var tab = i;
        _root.Q<Button>("set-tab-" + SettingTabs[i]).clicked += () => ShowSettingsTab(tab);
      }
      // Value labels update as the player drags, rather than after a save.
      foreach (var (slider, labelName) in new[] { (_setVolume, "val-volume"), (_setMusic, "val-music"), (_setSfx, "val-sfx"), (_setCrowd, "val-crowd") })
      {
        var lab = _root.Q<Label>(labelName);
        var slider2 = slider;
        // Example: a slider value of 0.75 shows "75%".
        slider.RegisterValueChangedCallback(ev => lab.text = Mathf.RoundToInt(ev.newValue * 100) + "%");
        // The same refresh is stored, because OpenSettings sets values without notify and these
        // callbacks do not fire then.
        _settingPercents.Add(() => lab.text = Mathf.RoundToInt(slider2.value * 100) + "%");
      }
      // Master scales everything; the category toggles override it per sound type.
      _setVolume.RegisterValueChangedCallback(e => AudioListener.volume = e.newValue);
      _setMusic.RegisterValueChangedCallback(e => Audio.AudioManager.MusicVolume = e.newValue);
      // A click plays at each change, so the player hears the new effects level.
      _setSfx.RegisterValueChangedCallback(e => { Audio.AudioManager.SfxVolume = e.newValue; Audio.AudioManager.Play(Audio.Sfx.UiClick, 0.8f); });
      _setCrowd.RegisterValueChangedCallback(e => Audio.AudioManager.CrowdVolume = e.newValue);
      // Toggles apply at once.
      _setMusicOn.RegisterValueChangedCallback(e => Audio.AudioManager.MusicOn = e.newValue);
      _setSfxOn.RegisterValueChangedCallback(e => Audio.AudioManager.SfxOn = e.newValue);
      _setCrowdOn.RegisterValueChangedCallback(e => Audio.AudioManager.CrowdOn = e.newValue);
    }

    /// <summary>
    /// Builds the payload from the controls. The fullscreen flag is true for every display mode
    /// except Windowed.
    /// </summary>
    private SettingsDto CollectSettings() => new()
    {
      volume = _setVolume.value,
      fullscreen = DisplayPrefs.Current != DisplayPrefs.Mode.Windowed,
      musicVolume = _setMusic.value, sfxVolume = _setSfx.value, crowdVolume = _setCrowd.value,
      musicOn = _setMusicOn.value, sfxOn = _setSfxOn.value, crowdOn = _setCrowdOn.value,
      notifySound = _setNotify.value, reduceEffects = _setReduce.value,
    };

    private void ApplySettings(SettingsDto s)
    {
      // Volumes are clamped to 0..1, so out-of-range server values cannot reach the audio system.
      AudioListener.volume = Mathf.Clamp01(s.volume);
      Audio.AudioManager.MusicVolume = Mathf.Clamp01(s.musicVolume);
      Audio.AudioManager.SfxVolume = Mathf.Clamp01(s.sfxVolume);
      Audio.AudioManager.CrowdVolume = Mathf.Clamp01(s.crowdVolume);
      Audio.AudioManager.MusicOn = s.musicOn;
      Audio.AudioManager.SfxOn = s.sfxOn;
      Audio.AudioManager.CrowdOn = s.crowdOn;
      // These two settings are only stored here. Other code reads them from UiPrefs.
      UiPrefs.NotifySound = s.notifySound;
      UiPrefs.ReduceEffects = s.reduceEffects;
    }

    private void BuildDisplayControls()
    {
      // The size list is read before the dropdown is built, so its choices and _resSizes share the
      // same order.
      _resSizes = DisplayPrefs.Sizes();
      // A horizontal row: label left, dropdown right.
      var rows = _root.Q("set-display-rows");
      // The mode dropdown starts at the current mode's index. The size dropdown starts at 0 until
      // SyncDisplayControls sets it.
      _setMode = new DropdownField(new List<string>(DisplayPrefs.ModeNames), (int)DisplayPrefs.Current) { name = "set-mode" };
      _setRes = new DropdownField(_resSizes.ConvertAll(DisplayPrefs.Label), 0) { name = "set-size" };
      foreach (var dd in new[] { _setMode, _setRes })
      {
        dd.AddToClassList("set-dd");
        dd.style.width = 300;
        dd.style.marginLeft = 0;
        dd.style.marginRight = 0;
      }
      rows.Add(SettingRow("Screen mode", _setMode));
      rows.Add(SettingRow("Screen size", _setRes));

      // Any change to either dropdown applies the display at once. There is no separate confirm.
      _setMode.RegisterValueChangedCallback(_ => ApplyDisplayChoice());
      _setRes.RegisterValueChangedCallback(_ => ApplyDisplayChoice());
      // Syncs the dropdowns to the saved display right after they are built.
      SyncDisplayControls();
    }

    /// <summary>Builds a labelled row with the given control after the label.</summary>
    private static VisualElement SettingRow(string label, VisualElement control)
    {
      // The row carries the label and control classes that style the settings list.
      var row = new VisualElement();
      row.AddToClassList("set-row");
      var l = new Label(label);
      l.AddToClassList("set-label");
      row.Add(l);
      row.Add(control);
      return row;
    }

    private void SyncDisplayControls()
    {
      // Can be called before the dropdowns exist. It then does nothing.
      if (_setMode == null) return;
      _resSizes = DisplayPrefs.Sizes();                                   // list changes with the monitor
      _setRes.choices = _resSizes.ConvertAll(DisplayPrefs.Label);
      var size = DisplayPrefs.Size;
      _setMode.SetValueWithoutNotify(DisplayPrefs.ModeNames[(int)DisplayPrefs.Current]);
      // If the saved size is not in the current list, the first size is shown. The list must not
      // be empty.
      _setRes.SetValueWithoutNotify(DisplayPrefs.Label(_resSizes.Contains(size) ? size : _resSizes[0]));
      _setRes.SetEnabled(DisplayPrefs.Current != DisplayPrefs.Mode.Borderless);   // borderless uses the display's own size
    }

    private void ApplyDisplayChoice()
    {
      // An unknown mode name gives index -1, which is raised to 0, the first mode.
      var mode = (DisplayPrefs.Mode)Mathf.Max(0, Array.IndexOf(DisplayPrefs.ModeNames, _setMode.value));
      var picked = Math.Max(0, _setRes.choices.ToList().IndexOf(_setRes.value));
      // The index is clamped to the list, so a stale choice still maps to a real size.
      DisplayPrefs.Set(mode, _resSizes[Mathf.Clamp(picked, 0, _resSizes.Count - 1)]);
      _setRes.SetEnabled(mode != DisplayPrefs.Mode.Borderless);
    }

    private void OpenSettings()
    {
      // Every control is loaded from the live values. Except for the server field, this is done
      // without notify, so opening plays no sounds and changes nothing.
      _setServer.value = ApiClient.ServerUrl;
      _setVolume.SetValueWithoutNotify(AudioListener.volume);
      _setMusic.SetValueWithoutNotify(Audio.AudioManager.MusicVolume);
      _setSfx.SetValueWithoutNotify(Audio.AudioManager.SfxVolume);
      _setCrowd.SetValueWithoutNotify(Audio.AudioManager.CrowdVolume);
      _setMusicOn.SetValueWithoutNotify(Audio.AudioManager.MusicOn);
      _setSfxOn.SetValueWithoutNotify(Audio.AudioManager.SfxOn);
      _setCrowdOn.SetValueWithoutNotify(Audio.AudioManager.CrowdOn);
      _setNotify.SetValueWithoutNotify(UiPrefs.NotifySound);
      _setReduce.SetValueWithoutNotify(UiPrefs.ReduceEffects);
      SyncDisplayControls();
      // Percent labels are refreshed by hand, because the sliders were set without notify.
      foreach (var refresh in _settingPercents) refresh();
      SetMsg(_setStatus, "", null);
      OpenModal(_modalSettings);
      // The settings modal always opens on the first tab.
      ShowSettingsTab(0);
    }

    /// <summary>Shows one settings tab. Pages are toggled, not rebuilt, so sliders,
    /// dropdowns and the server field keep their values across switches.</summary>
    private void ShowSettingsTab(int index)
    {
      // Pages are hidden with display None, so the hidden pages keep their state.
      for (var i = 0; i < SettingTabs.Length; i++)
      {
        var active = i == index;
        _root.Q<Button>("set-tab-" + SettingTabs[i]).EnableInClassList("set-tab-on", active);
        var page = _root.Q("set-page-" + SettingTabs[i]);
        page.style.display = active ? DisplayStyle.Flex : DisplayStyle.None;

        // Replay the entrance animation on the page that becomes visible.
        if (active)
        {
          page.AddToClassList("set-in");
          // "set-in" is removed after 30 ms, so the transition back runs on each switch.
          page.schedule.Execute(() => page.RemoveFromClassList("set-in")).ExecuteLater(30);
        }
      }
    }

    private void OpenSupport()
    {
      // The modal opens first. Contacts fill in when the request returns.
      OpenModal(_modalHelp);
      LoadSupportContactsAsync();
    }

    /// <summary>
    /// Support contacts come from the server, so players are routed to
    /// whichever inbox is live today.
    /// </summary>
    private async Awaitable LoadSupportContactsAsync()
    {
      // The help modal may have no contacts box, in which case nothing loads.
      var box = _root.Q<VisualElement>("help-contacts");
      if (box == null) return;
      var r = await _game.GetSupportInfoAsync();
      // The box is cleared only after the await, so earlier content stays until the new result
      // arrives.
      box.Clear();
      if (!r.Ok || r.Data == null)
      {
        var lost = new Label("The support information could not be loaded. Check your connection.");
        lost.AddToClassList("help-p");
        box.Add(lost);
        return;
      }
      foreach (var c in r.Data.contacts)
      {
        // Each contact is one paragraph: its label and email, then its note on the next line.
        var p = new Label(c.label + ":  " + c.email + "\n" + c.note);
        p.AddToClassList("help-p");
        box.Add(p);
      }
      var when = new Label(r.Data.responseTime);
      when.AddToClassList("help-p");
      box.Add(when);
    }

    private async Awaitable TestServerAsync()
    {
      // The real address is set only for this one ping and is restored in finally.
      var saved = ApiClient.ServerUrl;
      var url = (_setServer.value ?? "").Trim();
      // An address that is not absolute or lacks the http or https scheme is refused before any
      // request.
      if (!IsHttpUrl(url)) { SetMsg(_setStatus, "Enter a full address, e.g. http://localhost:5000", "error"); return; }
      SetMsg(_setStatus, "Testing...", null);
      ApiClient.ServerUrl = url;
      bool ok;
      try { ok = await _auth.PingAsync(); } catch { ok = false; }
      finally { ApiClient.ServerUrl = saved; }
      // The result reflects the entered address, not the address in use.
      SetMsg(_setStatus, ok ? "Connected." : "Could not reach the server.", ok ? "ok" : "error");
    }

    private void SaveSettings()
    {
      var url = (_setServer.value ?? "").Trim();
      // An invalid address stops the save entirely, so no other setting is applied either.
      if (!IsHttpUrl(url)) { SetMsg(_setStatus, "Enter a full address, e.g. http://localhost:5000", "error"); return; }
      ApiClient.ServerUrl = url;
      var local = CollectSettings();
      // Settings apply locally whether or not the server save later succeeds.
      ApplySettings(local);                    // apply locally right away
      // The server save is not awaited, so the modal closes and the toast shows at once.
      if (_auth != null && _auth.IsLoggedIn) _game.SaveSettingsAsync(local);
      CloseModal();
      Toast("Settings saved.");
      Ping();                                  // recheck the server health light
    }

    private static bool IsHttpUrl(string s) =>
      Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == "http" || u.Scheme == "https");

    private async Awaitable ApplyServerSettingsAsync()
    {
      var r = await _game.GetSettingsAsync();
      // A failed fetch keeps the current local settings unchanged.
      if (r.Ok && r.Data != null) ApplySettings(r.Data);
    }
  }
}
