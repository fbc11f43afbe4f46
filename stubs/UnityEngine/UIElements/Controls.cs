// A plain stand-in for the Unity engine: the UI Toolkit controls the game uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }

    public class TextElement : VisualElement
    {
        private string _text = "";

        public virtual string text
        {
            get => _text;
            set { _text = value ?? ""; UiHost.LayoutDirty = true; }
        }

        internal override string displayText => _text;
        internal override float IntrinsicHeight(float width) => TextSize.Height(this, _text, width);
        internal override float IntrinsicWidth() => TextSize.Width(this, _text);
    }

    // Rough text metrics for the layout pass: a character is 0.55 of the font size wide, a line 1.3 high.
    internal static class TextSize
    {
        internal static float Width(VisualElement e, string text) =>
            string.IsNullOrEmpty(text) ? 0f : text.Split('\n').Max(l => l.Length) * e.computedStyle.fontSize * 0.55f;

        internal static float Height(VisualElement e, string text, float width)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            var fs = e.computedStyle.fontSize;
            var wrap = e.computedStyle.Enum("whiteSpace", WhiteSpace.Normal) == WhiteSpace.Normal && width > 0;
            var lines = text.Split('\n').Sum(l => wrap ? Math.Max(1, (int)Math.Ceiling(l.Length * fs * 0.55f / width)) : 1);
            return lines * fs * 1.3f;
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { focusable = true; }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }

        // What a click handler throws is logged, as for any event callback.
        internal override bool OnClick()
        {
            try { if (enabledInHierarchy) clicked?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
            return true;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    // What the UXML reader and the driver need of any field, whatever its value type.
    internal interface IField
    {
        void SetLabel(string label);
        bool SetFromText(string text);
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>, IField
    {
        private TValueType _value;
        private string _label;

        protected BaseField(string label)
        {
            _label = label;
            focusable = true;
        }

        public string label
        {
            get => _label;
            set { _label = value; UiHost.LayoutDirty = true; }
        }

        // A change raises ChangeEvent<T> (trickling down from the root, bubbling back) while the field is on a panel.
        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                var previous = _value;
                SetValueWithoutNotify(value);
                if (panel != null) EventDispatch.Send(this, new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            _value = newValue;
            UiHost.LayoutDirty = true;
        }

        internal override string displayText => _label;
        internal override string displayValue => Convert.ToString(_value, CultureInfo.InvariantCulture);
        internal override float IntrinsicHeight(float width) => computedStyle.fontSize * 1.3f + 6f;
        internal override float IntrinsicWidth() => TextSize.Width(this, (_label ?? "") + " " + displayValue) + 12f;

        // Sets the value from typed text as a user would; false when the text is no valid value.
        internal abstract bool SetFromText(string text);
        bool IField.SetFromText(string text) => SetFromText(text);
        void IField.SetLabel(string text) => label = text;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        protected TextInputBaseField(string label) : base(label) { }

        public int maxLength { get; set; } = -1;
        public bool isDelayed { get; set; }
        public bool isPasswordField { get; set; }
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            SetValueWithoutNotify("");
        }

        public bool multiline { get; set; }

        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");

        internal override string displayValue => isPasswordField ? new string('*', value.Length) : value;

        internal override float IntrinsicHeight(float width) =>
            multiline ? Math.Max(base.IntrinsicHeight(width), TextSize.Height(this, value, width) + 6f) : base.IntrinsicHeight(width);

        internal override bool SetFromText(string text)
        {
            if (!multiline) text = text.Replace("\n", "");
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            // Typed over the old text one character at a time, each a change, as a keyboard does
            // (a delayed field reports once, at the end).
            if (isDelayed || text.Length == 0) { value = text; return true; }
            value = text.Substring(0, 1);
            for (int i = 1; i < text.Length; i++) value += text[i];
            return true;
        }
    }

    public class Toggle : BaseField<bool>
    {
        private string _text;

        public Toggle() : base(null) { }

        public string text
        {
            get => _text;
            set { _text = value; UiHost.LayoutDirty = true; }
        }

        internal override string displayText => string.IsNullOrEmpty(_text) ? label : _text;
        internal override string displayValue => value ? "on" : "off";

        internal override bool OnClick()
        {
            if (enabledInHierarchy) value = !value;
            return true;
        }

        internal override bool SetFromText(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "true": case "on": case "1": value = true; return true;
                case "false": case "off": case "0": value = false; return true;
                default: return false;
            }
        }
    }

    /// <summary>
    /// No lowValue or highValue exist here, so any float is stored unclamped, whereas Unity's
    /// Slider clamps its value to its range; SliderInt below is the same.
    /// </summary>
    public class Slider : BaseField<float>
    {
        public Slider() : base(null) { }

        internal override bool SetFromText(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return false;
            value = f;
            return true;
        }
    }

    public class SliderInt : BaseField<int>
    {
        public SliderInt() : base(null) { }

        internal override bool SetFromText(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return false;
            value = i;
            return true;
        }
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        protected BasePopupField(string label) : base(label) { }
        public virtual List<TValueChoice> choices { get; set; } = new List<TValueChoice>();
    }

    public class DropdownField : BasePopupField<string, string>
    {
        private readonly Func<string, string> _formatSelected;

        public DropdownField() : base(null) { }

        /// <summary>
        /// formatListItemCallback is dropped because no popup list is drawn here; Unity uses it to
        /// format each entry of the menu.
        /// </summary>
        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null,
            Func<string, string> formatListItemCallback = null) : base(null)
        {
            this.choices = choices ?? new List<string>();
            _formatSelected = formatSelectedValueCallback;
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        internal override string displayValue => _formatSelected != null ? _formatSelected(value) : value;

        // A user can only pick one of the choices.
        internal override bool SetFromText(string text)
        {
            if (!choices.Contains(text)) return false;
            value = text;
            return true;
        }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement _viewport;
        private readonly VisualElement _content;
        private Vector2 _scrollOffset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        /// <summary>
        /// scrollViewMode is ignored: only a vertical scroller exists, whereas Unity's mode decides
        /// which directions scroll and creates a horizontal scroller too.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            _viewport = new Viewport(this) { name = "unity-content-viewport", isInternal = true };
            _viewport.style.flexGrow = 1;
            _viewport.style.overflow = Overflow.Hidden;
            _content = new VisualElement { name = "unity-content-container", isInternal = true };
            hierarchy.Add(_viewport);
            _viewport.hierarchy.Add(_content);
            verticalScroller = new Scroller(this);
        }

        public override VisualElement contentContainer => _content;
        public VisualElement contentViewport => _viewport;
        public Scroller verticalScroller { get; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => _scrollOffset;
            // The offset is stored as given, without clamping; Unity clamps it through its
            // scrollers to the scrollable range. Here only Scroller.value clamps.
            set { _scrollOffset = value; UiHost.LayoutDirty = true; }
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !_content.Contains(child)) return;
            // This always puts the child's top at the viewport's top, even when the child is
            // already in view, whereas Unity's ScrollTo leaves a visible child alone and otherwise
            // scrolls only as far as needed.
            scrollOffset = new Vector2(_scrollOffset.x, Math.Max(0f, child.worldBound.y - _content.worldBound.y));
        }

        private sealed class Viewport : VisualElement
        {
            private readonly ScrollView _owner;
            internal Viewport(ScrollView owner) { _owner = owner; }
            internal override Vector2 childOffset => new Vector2(-_owner._scrollOffset.x, -_owner._scrollOffset.y);
        }
    }

    public class Scroller : VisualElement
    {
        private readonly ScrollView _owner;
        internal Scroller(ScrollView owner) { _owner = owner; }

        public float highValue => Math.Max(0f, _owner.contentContainer.layout.height - _owner.contentViewport.layout.height);

        public float value
        {
            get => _owner.scrollOffset.y;
            set => _owner.scrollOffset = new Vector2(_owner.scrollOffset.x, Math.Max(0f, Math.Min(value, highValue)));
        }
    }
}
