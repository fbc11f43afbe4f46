// A plain stand-in for the Unity engine: UIDocument, panel settings and UXML views (a small UXML reader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }
        public Vector2Int referenceResolution { get; set; }
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
        public ThemeStyleSheet themeStyleSheet { get; set; }
    }

    // Binds a panel with a clone of visualTreeAsset when enabled; drops it when disabled or destroyed.
    public class UIDocument : MonoBehaviour
    {
        private Panel _panel;
        private VisualElement _root;

        public PanelSettings panelSettings { get; set; }
        public VisualTreeAsset visualTreeAsset { get; set; }
        public float sortingOrder { get; set; }
        public VisualElement rootVisualElement => _root;

        private void OnEnable()
        {
            if (_panel != null) return;
            _panel = new Panel(this);
            if (panelSettings != null) _panel.visualTree.styleSheets.Add(panelSettings.themeStyleSheet);
            _root = new VisualElement { isInternal = true };
            _root.style.position = Position.Absolute;
            _root.style.left = _root.style.top = _root.style.right = _root.style.bottom = 0f;
            if (visualTreeAsset != null) visualTreeAsset.CloneTree(_root);
            _panel.visualTree.Add(_root);
            UiHost.Panels.Add(_panel);
        }

        private void OnDisable()
        {
            if (_panel == null) return;
            UiHost.Panels.Remove(_panel);
            _root.RemoveFromHierarchy();
            _panel = null;
        }

        private void OnDestroy() => OnDisable();
    }

    public class TemplateContainer : VisualElement
    {
    }

    public class VisualTreeAsset : ScriptableObject
    {
        // Style sheets read by <Style src>, by full path; dropped at shutdown with every other object.
        internal static readonly Dictionary<string, StyleSheet> Sheets = new Dictionary<string, StyleSheet>();
        private XElement _uxml;
        private string _folder;

        internal static VisualTreeAsset Read(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset._uxml = XDocument.Load(path).Root;
            asset._folder = Path.GetDirectoryName(path);
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        // Appends the view's elements to target.
        public void CloneTree(VisualElement target)
        {
            if (target == null || _uxml == null) return;
            foreach (var x in _uxml.Elements()) Build(x, target);
        }

        private void Build(XElement x, VisualElement parent)
        {
            var tag = x.Name.LocalName;
            if (tag == "Style")
            {
                parent.styleSheets.Add(Sheet((string)x.Attribute("src")));
                return;
            }
            // Element tags name UnityEngine.UIElements types; an unknown tag becomes a plain VisualElement.
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
            var e = type != null && typeof(VisualElement).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null
                ? (VisualElement)Activator.CreateInstance(type) : new VisualElement();
            foreach (var a in x.Attributes()) Apply(e, a.Name.LocalName, a.Value);
            parent.Add(e);
            foreach (var child in x.Elements()) Build(child, e);
        }

        private static void Apply(VisualElement e, string attribute, string v)
        {
            // Attributes not handled here, such as tabindex, view-data-key or binding-path, are
            // ignored in this stub. Unity applies them to the element.
            switch (attribute)
            {
                case "name": e.name = v; break;
                case "class":
                    foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    break;
                case "picking-mode": e.pickingMode = Enum.Parse<PickingMode>(v, true); break;
                case "focusable": e.focusable = bool.Parse(v); break;
                case "tooltip": e.tooltip = v; break;
                case "enabled": e.SetEnabled(bool.Parse(v)); break;
                case "style":
                    foreach (var decl in v.Split(';'))
                    {
                        var colon = decl.IndexOf(':');
                        if (colon > 0) StyleValues.Add(e.inlineStyle.Values, decl.Substring(0, colon), decl.Substring(colon + 1));
                    }
                    e.StyleChanged();
                    break;
                case "text":
                    if (e is TextElement te) te.text = v;
                    else if (e is Toggle tg) tg.text = v;
                    break;
                case "label": (e as IField)?.SetLabel(v); break;
                case "value": (e as IField)?.SetFromText(v); break;
                case "choices": if (e is DropdownField dd) dd.choices = new List<string>(v.Split(',')); break;
                case "password": if (e is TextField p) p.isPasswordField = bool.Parse(v); break;
                case "max-length": if (e is TextField m) m.maxLength = int.Parse(v); break;
                case "multiline": if (e is TextField ml) ml.multiline = bool.Parse(v); break;
                case "is-delayed": if (e is TextField d) d.isDelayed = bool.Parse(v); break;
                case "placeholder-text": if (e is TextField ph) ph.textEdition.placeholder = v; break;
            }
        }

        // src is relative to the view's folder (a project:// or Assets path falls back to the file name there).
        private StyleSheet Sheet(string src)
        {
            if (string.IsNullOrEmpty(src)) return null;
            src = src.Split('?')[0];
            var path = Path.GetFullPath(Path.Combine(_folder, src));
            if (!File.Exists(path)) path = Path.Combine(_folder, Path.GetFileName(src));
            if (!File.Exists(path)) return null;
            if (!Sheets.TryGetValue(path, out var sheet)) Sheets[path] = sheet = StyleSheet.Read<StyleSheet>(path);
            return sheet;
        }
    }
}
