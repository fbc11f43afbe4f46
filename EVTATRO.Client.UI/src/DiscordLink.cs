using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Discord buttons, for any place the game wants one.
    /// </summary>
    public static class DiscordLink
    {
        public const string Url = "https://discord.example/invite";

        /// <summary>
        /// Marks a button up as the Discord link: adds the class, puts the
        /// icon in front of its content and opens the invite when clicked.
        /// </summary>
        public static void Attach(Button button)
        {
            if (button == null) return;
            button.AddToClassList("btn-discord");
            // Inserted at index 0 so the icon comes before the button's text.
            button.Insert(0, new DiscordIcon());
            // Each call adds another handler and icon, so attaching twice opens the link twice.
            button.clicked += () => Application.OpenURL(Url);
        }
    }
}
