using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Restricts what a TextField will take, as the user types, so a field
    /// cannot end up holding a digit in a person's name or a silly character in
    /// a team name.
    /// </summary>
    public static class FieldGuard
    {
        /// <summary>A person's name: letters, plus the ' and hyphen a double-barrelled one needs.</summary>
        public static bool Letters(char c) =>
            char.IsLetter(c) || c == ' ' || c == '\'' || c == '-';

        /// <summary>Letters only, for nicknames where a space or a number is refused.</summary>
        public static bool LettersOnly(char c) => char.IsLetter(c);

        /// <summary>
        /// A handle: letters, digits, spaces, apostrophes, hyphens and underscores.
        /// </summary>
        public static bool Nick(char c) =>
            char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '_';

        /// <summary>A team, stadium or competition name: letters, digits, spaces, apostrophes and hyphens.</summary>
        public static bool Title(char c) =>
            char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-';

        /// <summary>Free text: a title's characters plus ordinary punctuation.</summary>
        public static bool Sentence(char c) =>
            char.IsLetterOrDigit(c) || c == ' ' || c == '\'' || c == '-' || c == '.' || c == ',' ||
            c == '!' || c == '?' || c == ':';

        /// <summary>
        /// Applies an allow-list as the text changes. Characters it refuses are
        /// dropped the moment they are typed, and pasting is blocked.
        /// </summary>
        public static void Apply(TextField field, Func<char, bool> allowed)
        {
            if (field == null) return;

            // Block paste outright.
            field.RegisterCallback<ExecuteCommandEvent>(e =>
            {
                if (e.commandName == EventCommandNames.Paste)
                {
                    e.StopImmediatePropagation();
                    e.PreventDefault();
                }
            }, TrickleDown.TrickleDown);
            // Validation is refused too, so Paste shows as unavailable rather than only doing
            // nothing.
            field.RegisterCallback<ValidateCommandEvent>(e =>
            {
                if (e.commandName == EventCommandNames.Paste)
                {
                    e.StopImmediatePropagation();
                    e.PreventDefault();
                }
            }, TrickleDown.TrickleDown);

            // Ctrl+V and Shift+Insert are stopped where they land as well.
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                // commandKey covers Cmd+V on macOS alongside Ctrl+V.
                bool paste = ((e.ctrlKey || e.commandKey) && e.keyCode == KeyCode.V)
                          || (e.shiftKey && e.keyCode == KeyCode.Insert);
                if (paste)
                {
                    e.StopImmediatePropagation();
                    e.PreventDefault();
                }
            }, TrickleDown.TrickleDown);

            field.RegisterValueChangedCallback(e =>
            {
                string next = e.newValue ?? "";
                string prev = e.previousValue ?? "";

                // A change that adds more than two characters at once is a
                // paste getting through some other route, so the whole change
                // is reverted.
                if (next.Length - prev.Length > 2)
                {
                    // Set without notify so reverting does not re-enter this callback.
                    field.SetValueWithoutNotify(prev);
                    return;
                }

                var sb = new StringBuilder(next.Length);
                // Refused characters are dropped wherever they sit, not only at the caret; a value
                // set from code is filtered the same way.
                foreach (char ch in next) if (allowed(ch)) sb.Append(ch);
                string cleaned = sb.ToString();
                if (cleaned != next) field.SetValueWithoutNotify(cleaned);
            });
        }
    }
}
