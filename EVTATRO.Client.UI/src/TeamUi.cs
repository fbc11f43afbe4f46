using System;
using System.Globalization;
using EVTATRO.Client.Audio;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI;

/// <summary>
/// Shared Team-Management building blocks: element factories (so screen code
/// stays declarative), the labelled text-field builder, the app's button and
/// chip styling, the link-style label, and the scroll-with-arrows wrapper —
/// all composed from VisualElement so they slot straight into the UIDocument
/// tree built in code.
/// </summary>
internal static class TeamUi
{
    public static VisualElement Div(params string[] classes)
    {
        var v = new VisualElement();
        foreach (var c in classes) { v.AddToClassList(c); }
        return v;
    }

    public static Label Text(string text, params string[] classes)
    {
        var l = new Label(text);
        foreach (var c in classes) { l.AddToClassList(c); }
        return l;
    }

    public static Button Btn(string text, Action onClick, params string[] classes)
    {
        var b = new Button(onClick) { text = text };
        // Every button gets the base "btn" class before any extra classes.
        b.AddToClassList("btn");
        foreach (var c in classes) { b.AddToClassList(c); }
        return b;
    }

    /// <summary>Neon chip/filter button (tm-chip look).</summary>
    public static Button Chip(string text, Action onClick)
    {
        var b = new Button(onClick) { text = text };
        b.AddToClassList("tm-chip");
        return b;
    }

    /// <summary>Green "chip-style" read-only badge label.</summary>
    public static Label Chip2(string text, bool accent = false)
    {
        var l = new Label(text);
        l.AddToClassList("chip");
        if (accent) { l.AddToClassList("chip-accent"); }
        return l;
    }

    /// <summary>Neon link-style clickable label (tm-link).</summary>
    public static Label LinkLabel(string text, Action onClick)
    {
        var l = new Label(text);
        l.AddToClassList("tm-link");
        l.RegisterCallback<ClickEvent>(_ =>
        {
            // The click sound plays before the callback, so it still plays if onClick throws.
            AudioManager.Play(Sfx.UiClick, 0.8f);
            onClick();
        });
        return l;
    }

    public static ScrollView Scroll(params string[] classes)
    {
        var sv = new ScrollView(ScrollViewMode.Vertical)
        {
            verticalScrollerVisibility = ScrollerVisibility.Hidden,
            horizontalScrollerVisibility = ScrollerVisibility.Hidden,
        };
        foreach (var c in classes) { sv.AddToClassList(c); }
        ScrollArrows.Attach(sv);
        return sv;
    }

    public static TextField Field(VisualElement host, string label, string placeholder, int maxLength)
    {
        // The label goes into host before the field, so their order in the layout is fixed.
        host.Add(Text(label, "field-label"));
        var tf = new TextField { maxLength = maxLength };
        tf.AddToClassList("field");
        tf.textEdition.placeholder = placeholder;
        host.Add(tf);
        return tf;
    }

    /// <summary>ISO instant → local "dd MMM  HH:mm".</summary>
    public static string Friendly(string iso)
    {
        // RoundtripKind keeps the offset or Z kind, so ToLocalTime converts UTC input correctly. A
        // string with no zone is left unspecified and is treated as UTC.
        if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var d))
        {
            // Unparseable or null input gives an empty string rather than an exception.
            return "";
        }
        // The invariant culture keeps month names in English whatever the system locale is. The
        // double space before the time is part of the format.
        return d.ToLocalTime().ToString("dd MMM  HH:mm", CultureInfo.InvariantCulture);
    }
}
