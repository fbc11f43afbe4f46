/*
 * Validates account sign-up fields. Each check returns false on null, then tests a fixed pattern
 * or a length range, keeping no state. The hint strings describe the same limits for display.
 */
using System.Text.RegularExpressions;

namespace Game.Core
{
    public static class AccountRules
    {
        public const int MinUsername = 3;
        public const int MaxUsername = 20;
        public const int MinPassword = 8;
        public const int MaxPassword = 128;

        public const string UsernameHint = "3-20 characters: letters, numbers or underscore.";
        public const string EmailHint = "Enter a valid email address.";
        public const string PasswordHint = "Password must be 8-128 characters.";

        /// <summary>
        /// The {3,20} bounds are written into the pattern itself, so changing MinUsername or
        /// MaxUsername does not change what IsValidUsername accepts.
        /// </summary>
        private static readonly Regex UsernameRx =
            new Regex("^[A-Za-z0-9_]{3,20}$", RegexOptions.Compiled);

        private static readonly Regex EmailRx =
            new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$", RegexOptions.Compiled);

        public static bool IsValidUsername(string value)
        {
            return value != null && UsernameRx.IsMatch(value);
        }

        public static bool IsValidEmail(string value)
        {
            return value != null && value.Length <= 254 && EmailRx.IsMatch(value);
        }

        public static bool IsValidPassword(string value)
        {
            return value != null && value.Length >= MinPassword
                                  && value.Length <= MaxPassword;
        }
    }
}
