// Stand-in for TextMeshPro (TMPro): text components, the input field, font assets and settings,
// written for this plugin's calls; not TextMeshPro. Text is measured plainly: each visible
// character is 0.5 x the font size wide, each line 1.2 x the font size high; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

[Flags]
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
    MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
}

public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }

public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }

/// <summary>
/// A font asset knows the code point ranges its font covers. A dynamic asset would add any
/// character its source font has; these ranges are that font's, so adding finds nothing more.
/// </summary>
public class TMP_FontAsset : ScriptableObject
{
    readonly (int First, int Last)[] ranges;

    internal TMP_FontAsset(string name, AtlasPopulationMode mode, params (int, int)[] ranges)
    {
        this.name = name;
        atlasPopulationMode = mode;
        this.ranges = ranges;
    }

    public AtlasPopulationMode atlasPopulationMode { get; set; }
    public bool isMultiAtlasTexturesEnabled { get; set; }
    public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

    bool Has(int code, bool searchFallbacks)
    {
        foreach (var (first, last) in ranges)
            if (code >= first && code <= last) return true;
        if (searchFallbacks)
            foreach (var fallback in fallbackFontAssetTable)
                if (fallback != null && fallback.Has(code, true)) return true;
        return false;
    }

    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
        Has(character, searchFallbacks);

    // Every code point of text the font lacks goes into missingCharacters, in order.
    public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
    {
        var missing = new List<uint>();
        for (int i = 0; i < text.Length; i++)
        {
            int code = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text[i], text[++i]) : text[i];
            if (!Has(code, searchFallbacks)) missing.Add((uint)code);
        }
        missingCharacters = missing.ToArray();
        return missing.Count == 0;
    }
}

public static class TMP_Settings
{
    // The game's loaded fonts: the default one for Latin (with Latin-1, Extended A/B and Vietnamese),
    // Greek, Cyrillic, punctuation and arrows, and a dynamic one for ASCII, kana, Han and Hangul.
    internal static readonly TMP_FontAsset[] Loaded =
    [
        new TMP_FontAsset("LiberationSans SDF", AtlasPopulationMode.Static,
            (0x20, 0x7E), (0xA0, 0x24F), (0x300, 0x36F), (0x370, 0x3FF), (0x400, 0x52F), (0x1E00, 0x1EFF),
            (0x2000, 0x206F), (0x20A0, 0x20BF), (0x2190, 0x21FF)),
        new TMP_FontAsset("NotoSansCJK SDF", AtlasPopulationMode.Dynamic,
            (0x20, 0x7E), (0x1100, 0x11FF), (0x3000, 0x30FF), (0x3130, 0x318F), (0x3400, 0x4DBF), (0x4E00, 0x9FFF),
            (0xAC00, 0xD7AF), (0xFF00, 0xFFEF))
    ];

    public static TMP_FontAsset defaultFontAsset => Loaded[0];
}

public abstract class TMP_Text : Graphic
{
    // A tag TextMeshPro knows, from '<' to '>': closing slash, name, value.
    static readonly Regex Tag = new Regex(@"\G<(/?)([#a-zA-Z][^<>=\s]*)(?:=([^<>\s]*))?[^<>]*>", RegexOptions.CultureInvariant);
    static readonly HashSet<string> Tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "a", "align", "allcaps", "alpha", "b", "br", "color", "cspace", "font", "font-weight", "gradient", "i",
        "indent", "line-height", "line-indent", "link", "lowercase", "margin", "mark", "material", "mspace",
        "nobr", "noparse", "page", "pos", "rotate", "s", "size", "smallcaps", "space", "sprite", "style",
        "sub", "sup", "u", "uppercase", "voffset", "width"
    };
    string content = "";

    public virtual string text { get => content; set => content = value ?? ""; }
    public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public float alpha
    {
        get => color.a;
        set => color = new Color(color.r, color.g, color.b, value);
    }
    public Vector4 margin { get; set; }
    public bool richText { get; set; } = true;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

    public Vector2 GetPreferredValues() => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
    public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

    /// <summary>
    /// The widest line and the height of all lines. With rich text on, known tags take no room
    /// (inside noparse only its closing tag is one), size tags scale the characters they enclose
    /// and br breaks the line. Lines wrap at width when word wrapping is on and width is finite,
    /// at the last space, else inside the word. height does not limit the measure.
    /// </summary>
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        bool wrap = enableWordWrapping && !float.IsInfinity(width), spaced = false, any = false, noparse = false;
        float scale = 1f, line = 0f, beforeSpace = 0f, word = 0f, widest = 0f;
        int lines = 0;
        var scales = new Stack<float>();
        void Finish(float room) { widest = Math.Max(widest, room); lines++; }
        void Break() { Finish(line); line = word = beforeSpace = 0f; spaced = false; }
        text ??= "";
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            var tag = c == '<' && richText ? Tag.Match(text, i) : Match.Empty;
            string name = tag.Groups[2].Value;
            bool closing = tag.Groups[1].Length > 0;
            if (tag.Success && (noparse ? closing && name.Equals("noparse", StringComparison.OrdinalIgnoreCase)
                    : name[0] == '#' || Tags.Contains(name)))
            {
                i += tag.Length - 1;
                switch (name.ToLowerInvariant())
                {
                    case "noparse": noparse = !closing; break;
                    case "br": any = true; Break(); break;
                    case "size" when closing: scale = scales.Count > 0 ? scales.Pop() : 1f; break;
                    case "size": scales.Push(scale); scale = Scale(tag.Groups[3].Value, scale); break;
                }
                continue;
            }
            if (c == '\n')
            {
                any = true;
                Break();
                continue;
            }
            if (char.IsLowSurrogate(c) || char.IsControl(c)) continue;
            any = true;
            float advance = CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.EnclosingMark or UnicodeCategory.Format ? 0f : 0.5f * fontSize * scale;
            if (c == ' ')
            {
                beforeSpace = line;
                line += advance;
                word = 0f;
                spaced = true;
                continue;
            }
            if (wrap && line > 0f && line + advance > width)
            {
                // The word so far moves to the next line with its character, or a spaceless line breaks here.
                Finish(spaced ? beforeSpace : line);
                line = spaced ? word : 0f;
                word = spaced ? word : 0f;
                spaced = false;
            }
            line += advance;
            word += advance;
        }
        if (any) Finish(line);
        return new Vector2(widest, lines * fontSize * 1.2f);
    }

    // <size=90%> is relative to the font size, <size=+4> adds points, <size=20> sets them.
    float Scale(string value, float current)
    {
        value = value.Trim('"');
        bool percent = value.EndsWith('%');
        if (value.Length == 0 || fontSize <= 0f || !float.TryParse(percent ? value[..^1] : value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out float number)) return current;
        return percent ? number / 100f : value[0] is '+' or '-' ? (fontSize + number) / fontSize : number / fontSize;
    }
}

public class TextMeshProUGUI : TMP_Text
{
}

/// <summary>
/// One field at a time has focus. The text shows in textComponent.
/// </summary>
public class TMP_InputField : Selectable
{
    public class SubmitEvent : UnityEvent<string>
    {
    }

    public class OnChangeEvent : UnityEvent<string>
    {
    }

    static TMP_InputField focused;
    string content = "";

    public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public TMP_Text textComponent { get; set; }
    public string text { get => content; set => SetText(value, true); }
    public bool isFocused => ReferenceEquals(focused, this) && isActiveAndEnabled;

    public void ActivateInputField()
    {
        if (isActiveAndEnabled) focused = this;
    }

    public void DeactivateInputField()
    {
        if (ReferenceEquals(focused, this)) focused = null;
    }

    public void SetTextWithoutNotify(string input) => SetText(input, false);

    void SetText(string value, bool notify)
    {
        value ??= "";
        if (value == content) return;
        content = value;
        if (textComponent != null) textComponent.text = value;
        if (notify) onValueChanged.Invoke(value);
    }

    /// <summary>
    /// A key for the field (the host hands it the focused field's keys): Enter submits the text,
    /// Backspace deletes the last character, a printable character is typed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KeyPressed(Event evt)
    {
        switch (evt.keyCode)
        {
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                onSubmit.Invoke(text);
                return;
            case KeyCode.Backspace:
                if (content.Length > 0) text = content.Substring(0, content.Length - 1);
                return;
        }
        if (evt.character != '\0' && !char.IsControl(evt.character)) text = content + evt.character;
    }

    void OnDisable() => DeactivateInputField();
}
