using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.Audio
{
    // Universal UI micro-interactions. Attach(root) wires every button, toggle, slider,
    // dropdown and text field inside a panel's visual tree to a blip. Dispatch is by
    // element type and USS class, not by screen, so every control is covered by default.
    public static class UiSounds
    {
        /// <summary>
        /// Shared across every attached panel, so moving between buttons in different panels still
        /// counts as an edge.
        /// </summary>
        private static VisualElement _lastHover;

        public static void Attach(VisualElement root)
        {
            // Pointer-down anywhere in the panel = click feedback / forward-nav tick.
            root.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);

            // Hover = soft tick, edge-detected against the last hovered button.
            root.RegisterCallback<PointerOverEvent>(OnOver, TrickleDown.TrickleDown);

            // Committed value changes: toggles (checkbox blip), sliders (pitch follows
            // the new value), dropdowns (select tick). Text fields blip on each change
            // and when they gain focus.
            root.RegisterCallback<ChangeEvent<bool>>(e =>
            {
                if (e.target is Toggle) AudioManager.Play(Sfx.UiToggle);
            }, TrickleDown.TrickleDown);

            root.RegisterCallback<ChangeEvent<float>>(e =>
            {
                if (e.target is Slider)
                    AudioManager.Play(Sfx.UiSlide, 0.7f, 0.9f + Mathf.Clamp01(e.newValue / 100f) * 0.4f);
            }, TrickleDown.TrickleDown);

            root.RegisterCallback<ChangeEvent<int>>(e =>
            {
                if (e.target is SliderInt) AudioManager.Play(Sfx.UiSlide, 0.7f, 1f);
            }, TrickleDown.TrickleDown);

            root.RegisterCallback<ChangeEvent<string>>(e =>
            {
                if (e.target is DropdownField) AudioManager.Play(Sfx.UiSelect);
                else if (e.target is TextField) AudioManager.Play(Sfx.UiType, 0.5f,
                    0.95f + (e.newValue != null ? (e.newValue.Length % 5) * 0.03f : 0));
            }, TrickleDown.TrickleDown);

            root.RegisterCallback<FocusInEvent>(e =>
            {
                // Focus usually lands on the field's inner input element, so ancestors are checked
                // as well as the target.
                if (e.target is VisualElement ve && (ve is TextField || ve.GetFirstAncestorOfType<TextField>() != null))
                    AudioManager.Play(Sfx.UiType, 0.6f);
            }, TrickleDown.TrickleDown);
        }

        // Walks up from the event target to the nearest enclosing Button.
        private static Button ButtonOf(VisualElement e)
        {
            while (e != null && !(e is Button)) e = e.parent;
            return e as Button;
        }

        private static bool Has(VisualElement e, string cls) => e.ClassListContains(cls);

        private static void OnDown(PointerDownEvent e)
        {
            var b = ButtonOf(e.target as VisualElement);
            // Disabled buttons stay silent, including ones disabled through a parent.
            if (b == null || !b.enabledInHierarchy) return;

            // Class checks run in order, so a button carrying both a tab class and a back class
            // plays the tab sound.
            if (Has(b, "tm-tab") || Has(b, "tab") || Has(b, "tab-active") ||
                Has(b, "nav-item") || Has(b, "tm-chip")) { AudioManager.Play(Sfx.UiTab); return; }
            if (Has(b, "btn-ghost") || Has(b, "icon-btn") || Has(b, "modal-close"))
            { AudioManager.Play(Sfx.UiBack); return; }
            AudioManager.Play(Sfx.UiClick);
        }

        private static void OnOver(PointerOverEvent e)
        {
            var b = ButtonOf(e.target as VisualElement);
            // Moving across a button's child elements raises repeated over events; the same button
            // never ticks twice in a row.
            if (b == null || ReferenceEquals(b, _lastHover) || !b.enabledInHierarchy)
            {
                // Leaving every button resets the edge, so re-entering the last button ticks
                // again. A disabled button leaves it unchanged.
                if (b == null) _lastHover = null;
                return;
            }
            _lastHover = b;
            AudioManager.Play(Sfx.UiHover, 1f, 1f);
        }
    }
}
