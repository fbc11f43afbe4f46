// A plain stand-in for the Unity engine: in place of a display and input devices, the visible UI as text and
// injected clicks, values and keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine.UIElements
{
    public static class UiDriver
    {
        // Panels in drawing order (by their document's sortingOrder).
        private static List<Panel> Panels() =>
            UiHost.Panels.OrderBy(p => p.document != null ? p.document.sortingOrder : 0f).ToList();

        // One line per visible element: Type #name "text" =value, children indented 2 spaces.
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var p in Panels()) Print(p.visualTree, 0, sb);
            return sb.ToString();
        }

        private static void Print(VisualElement e, int depth, StringBuilder sb)
        {
            if (e.computedStyle.display == DisplayStyle.None) return;
            if (!e.isInternal)
            {
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
                if (!string.IsNullOrEmpty(e.displayText)) sb.Append(" \"").Append(e.displayText.Replace("\n", "\\n")).Append('"');
                if (e.displayValue != null) sb.Append(" =").Append(e.displayValue.Replace("\n", "\\n"));
                sb.Append('\n');
                depth++;
            }
            foreach (var c in e.hierarchyChildren) Print(c, depth, sb);
        }

        // Pointer down, up and click on the first visible, enabled element with that name or text;
        // "ANCHOR > NAME|TEXT" clicks the first one after the element ANCHOR names (e.g. a card's button).
        public static bool Click(string nameOrText)
        {
            var parts = nameOrText.Split(" > ");
            var key = parts[parts.Length - 1].Trim();
            Func<VisualElement, bool> match = e => Names(e, key);
            var el = parts.Length == 1 ? Find(match) : After(parts[0].Trim()).FirstOrDefault(e => e.enabledInHierarchy && match(e));
            // The pointer lands on the element, or on the nearest ancestor that takes the pointer.
            var target = el;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.parent;
            if (target == null) return false;

            var panel = (Panel)target.panel;
            var focusable = target;
            while (focusable != null && !focusable.focusable) focusable = focusable.parent;
            if (focusable != null) focusable.Focus();
            else panel.focus.SetFocus(null);

            var wb = target.worldBound;
            var pos = new Vector3(wb.x + wb.width / 2f, wb.y + wb.height / 2f, 0f);
            var down = new PointerDownEvent { position = pos };
            EventDispatch.Send(target, down);
            var up = PointerCaptureHelper.GetCapturingElement(0) as VisualElement ?? target;
            EventDispatch.Send(up, new PointerUpEvent { position = pos });
            PointerCaptureHelper.GetCapturingElement(0)?.ReleasePointer(0);
            // A Button fires clicked (a Toggle flips) on the release, then the ClickEvent follows;
            // a press stopped on its way up never reaches the button around the target.
            for (var e = target; e != null && (e == target || !down.isPropagationStopped); e = e.parent)
                if (e.OnClick()) break;
            if (target.panel != null) EventDispatch.Send(target, new ClickEvent { position = pos });
            return true;
        }

        // Sets a field's value as a user would, so its ChangeEvent fires.
        public static bool Set(string name, string value)
        {
            // A field without a name is found by its placeholder (what the empty field shows) or one of its classes.
            var el = Find(e => e is IField && (e.name == name || (string.IsNullOrEmpty(e.name)
                && ((e as ITextEdition)?.placeholder == name || e.ClassListContains(name)))));
            if (el == null) return false;
            el.Focus();
            return ((IField)el).SetFromText(value);
        }

        // KeyDownEvent then KeyUpEvent to the focused element, or to the panel root when nothing has focus.
        public static bool Key(string keyCode)
        {
            if (!Enum.TryParse<KeyCode>(keyCode, true, out var code)) return false;
            var panels = Panels();
            if (panels.Count == 0) return false;
            var target = panels.Select(p => p.focus.focusedElement as VisualElement).LastOrDefault(f => f != null)
                ?? panels[panels.Count - 1].visualTree;
            EventDispatch.Send(target, new KeyDownEvent { keyCode = code });
            EventDispatch.Send(target, new KeyUpEvent { keyCode = code });
            return true;
        }

        // The visible elements that follow the first one with that name or text, in tree order.
        private static IEnumerable<VisualElement> After(string anchor) =>
            Panels().SelectMany(p => Visible(p.visualTree))
                .SkipWhile(e => !Names(e, anchor)).Skip(1);

        // An element goes by its name or text; one with neither name nor text also by one of its classes.
        private static bool Names(VisualElement e, string key) =>
            e.name == key || e.displayText?.Trim() == key
            || (string.IsNullOrEmpty(e.name) && string.IsNullOrEmpty(e.displayText) && e.ClassListContains(key));

        private static IEnumerable<VisualElement> Visible(VisualElement e)
        {
            if (e.computedStyle.display == DisplayStyle.None) yield break;
            if (!e.isInternal) yield return e;
            foreach (var c in e.hierarchyChildren)
                foreach (var d in Visible(c)) yield return d;
        }

        private static VisualElement Find(Func<VisualElement, bool> match)
        {
            foreach (var p in Panels())
            {
                var found = Find(p.visualTree, match);
                if (found != null) return found;
            }
            return null;
        }

        // Tree order, skipping display: none subtrees and disabled elements.
        private static VisualElement Find(VisualElement e, Func<VisualElement, bool> match)
        {
            if (e.computedStyle.display == DisplayStyle.None) return null;
            if (!e.isInternal && e.enabledInHierarchy && match(e)) return e;
            foreach (var c in e.hierarchyChildren)
            {
                var found = Find(c, match);
                if (found != null) return found;
            }
            return null;
        }
    }
}
