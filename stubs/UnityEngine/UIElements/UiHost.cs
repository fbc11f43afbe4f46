// A plain stand-in for the Unity engine: the live panels and the UI part of each frame (scheduler, layout,
// GeometryChanged, repaint), hooked into EngineHost and Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    // One panel per enabled UIDocument; its visualTree holds the document's root.
    internal sealed class Panel : IPanel
    {
        internal readonly UIDocument document;
        internal readonly FocusController focus = new FocusController();

        internal Panel(UIDocument document)
        {
            this.document = document;
            visualTree = new VisualElement { isInternal = true };
            visualTree.SetPanel(this);
        }

        public VisualElement visualTree { get; }
        public FocusController focusController => focus;

        // A detached element loses focus and pointer capture.
        internal void Forget(VisualElement e)
        {
            focus.Forget(e);
            foreach (var kv in new List<KeyValuePair<int, IEventHandler>>(PointerCaptureHelper.Captures))
                if (kv.Value == e) PointerCaptureHelper.Captures.Remove(kv.Key);
        }
    }

    internal static class UiHost
    {
        internal static readonly List<Panel> Panels = new List<Panel>();
        internal static readonly HashSet<VisualElement> Repaint = new HashSet<VisualElement>();
        internal static bool LayoutDirty;

        // The panel size (the reference resolution the game is made for).
        private static readonly Rect PanelRect = new Rect(0f, 0f, 1920f, 1080f);

        // Hooks the UI into the runtime as soon as the assembly loads (the engine's own set-up, not a library's).
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Init()
        {
            Resources.UiAssetLoader = Load;
            EngineHost.UiFrame += Frame;
            EngineHost.UiShutdown += Shutdown;
        }

        // Reads a UI asset from the build output's Resources folder (path without extension); null when missing.
        private static object Load(Type type, string path)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (type == typeof(VisualTreeAsset)) return File.Exists(file + ".uxml") ? VisualTreeAsset.Read(file + ".uxml") : null;
            if (type == typeof(ThemeStyleSheet))
                return File.Exists(file + ".tss") ? StyleSheet.Read<ThemeStyleSheet>(file + ".tss")
                    : File.Exists(file + ".uss") ? StyleSheet.Read<ThemeStyleSheet>(file + ".uss") : null;
            if (type == typeof(StyleSheet)) return File.Exists(file + ".uss") ? StyleSheet.Read<StyleSheet>(file + ".uss") : null;
            if (type == typeof(PanelSettings)) return File.Exists(file + ".asset") ? ScriptableObject.CreateInstance<PanelSettings>() : null;
            return null;
        }

        private static void Frame()
        {
            Scheduler.Tick();
            if (LayoutDirty)
            {
                LayoutDirty = false;
                var changed = new List<VisualElement>();
                foreach (var p in Panels.ToArray()) UiLayout.Run(p.visualTree, PanelRect, changed);
                foreach (var e in changed)
                    if (e.panel != null) EventDispatch.Send(e, new GeometryChangedEvent { newRect = e.layout });
            }
            foreach (var e in new List<VisualElement>(Repaint))
            {
                if (e.panel == null) Repaint.Remove(e);
                if (e.panel == null || !Displayed(e)) continue;
                Repaint.Remove(e);
                try { e.generateVisualContent?.Invoke(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        // False when the element or an ancestor has display: none.
        internal static bool Displayed(VisualElement e)
        {
            for (; e != null; e = e.parent)
                if (e.computedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        private static void Shutdown()
        {
            Panels.Clear();
            Repaint.Clear();
            Scheduler.Active.Clear();
            PointerCaptureHelper.Captures.Clear();
            VisualTreeAsset.Sheets.Clear();
            LayoutDirty = false;
        }
    }
}
