/*
 * After the first scene loads, creates a host object carrying an AppController, unless an
 * AppController already exists.
 */
using UnityEngine;

namespace EVTATRO.Client.UI
{
    internal static class AppBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            if (Object.FindFirstObjectByType<AppController>() != null)
                return;

            var go = new GameObject("EVTATRO_App");
            // Keeps the host alive across scene changes.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<AppController>();
        }
    }
}
