/*
 * Holds two global UI toggles as mutable static fields that any code can read or change at run
 * time.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.TextCore.Text;
using UnityEngine.TextCore;
using EVTATRO.Client.Audio;

namespace EVTATRO.Client.UI;

public static class UiPrefs
{
    public static bool ReduceEffects = false;
    public static bool NotifySound = true;
}
