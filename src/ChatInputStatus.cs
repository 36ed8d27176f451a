/*
 * Draws an on-screen label beside the game's chat input that shows the source and target language,
 * an optional note and a spinner while work is in progress, plus an optional scrolling language
 * list. Show finds chat fields and their panels, creates the overlay canvas and label when needed,
 * and picks the most prominent visible field. It rebuilds the text only when an input changes,
 * places the label with TryPlace, and draws the list through ShowPicker when Picker has supplied
 * items. Clear destroys the overlay and resets the caches, so the next Show builds everything
 * again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HeathenEngineering.DEMO;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Strafchat;

internal sealed class ChatInputStatus {
  /// <summary>
  /// Reads the private "chatPanel" GameObject of each LobbyChatUILogic through a Harmony field
  /// reference.
  /// </summary>
  static readonly AccessTools.FieldRef<LobbyChatUILogic, GameObject> Panel =
    AccessTools.FieldRefAccess<LobbyChatUILogic, GameObject>("chatPanel");
  /// <summary>
  /// fields and panels are parallel lists: panels[i] belongs to fields[i] and may be null; only Add
  /// appends to them, and it appends to both.
  /// </summary>
  readonly List<TMP_InputField> fields = new();
  readonly List<RectTransform> panels = new();
  /// <summary>
  /// Reused buffer for GetWorldCorners, so Bounds allocates nothing.
  /// </summary>
  readonly Vector3[] corners = new Vector3[4];
  Canvas overlay;
  TextMeshProUGUI label;
  /// <summary>
  /// -2 matches neither a spinner frame (0 to 3) nor the idle value -1, so any code that sets it
  /// forces the label text to be rewritten.
  /// </summary>
  int previousFrame = -2;
  float nextScan, width;
  readonly TextMeshProUGUI[] pickerRows = new TextMeshProUGUI[PickerRows];
  readonly TextMeshProUGUI[] pickerNativeRows = new TextMeshProUGUI[PickerRows];
  RectTransform picker, pickerList, scrollTrack, scrollThumb, pickerBand;
  int scene;
  string[] pickerItems, pickerNatives, measuredItems;
  TMP_FontAsset[] nativeFonts;
  float[] nameWidths, nativeWidths;
  int pickerSelected;
  float pickerWidth, measuredSize;
  string previousSource, previousLanguage, previousNote, display, mirrored;
  bool rightOfChat;
  string shownColor;   // Last colour shown, for retinting on change.
  bool previousAuto;
  const string Frames = "|/-\\";
  /// <summary>
  /// 6.5 visible rows leave half a row showing past the edge. 8 row objects cover the rows that can
  /// be drawn when the scroll offset is fractional.
  /// </summary>
  const float PickerVisible = 6.5f;
  const int PickerRows = 8;

  // Hides the name and the processing frames until the next update.
  internal void Clear() {
    // The label, the picker and its rows are all children of the overlay, so one Destroy removes
    // them all; the nulled references make Show and ShowPicker rebuild them.
    if (overlay != null) UnityEngine.Object.Destroy(overlay.gameObject);
    overlay = null;
    label = null;
    picker = null;
    pickerList = null;
    scrollTrack = null;
    scrollThumb = null;
    pickerBand = null;
    measuredItems = null;
    shownColor = null;
    // "\0" differs from null and from any real language or note, so the next Show rebuilds the
    // text even when it is given null.
    previousLanguage = previousNote = "\0";
    previousFrame = -2;
    nextScan = 0f;
    fields.Clear();
    panels.Clear();
  }

  /// <summary>
  /// Items are compared by reference in ShowPicker, so a new array triggers a fresh measurement but
  /// editing the same array in place does not; null items hides the list.
  /// </summary>
  internal void Picker(string[] items, string[] natives, int selected) {
    pickerItems = items;
    pickerNatives = natives;
    pickerSelected = selected;
    if (items == null && picker != null) picker.gameObject.SetActive(false);
  }

  /// <summary>
  /// A field reached both through LobbyChatUILogic and by name is kept once, with the panel from
  /// its first Add.
  /// </summary>
  void Add(TMP_InputField input, RectTransform panel) {
    if (input == null || fields.Contains(input)) return;
    fields.Add(input);
    panels.Add(panel);
  }

  /// <summary>
  /// Both lists are rebuilt from every LobbyChatUILogic plus any object named "ChatInputField",
  /// whose parent's child "Panel" serves as its panel.
  /// </summary>
  void Scan() {
    fields.Clear();
    panels.Clear();
    foreach (var logic in UnityEngine.Object.FindObjectsOfType<LobbyChatUILogic>()) {
      var panel = Panel(logic);
      Add(Plugin.Input(logic), panel == null ? null : panel.transform as RectTransform);
    }
    var extra = GameObject.Find("ChatInputField");
    if (extra != null)
      Add(extra.GetComponent<TMP_InputField>(), extra.transform.parent?.Find("Panel") as RectTransform);
  }

  // A rectangle's extent in screen space.
  Rect Bounds(RectTransform rect, Camera camera) {
    // Projects all four world corners and takes their min and max, so a rotated or scaled rect
    // still yields an axis-aligned screen box; a null camera is what overlay canvases need.
    rect.GetWorldCorners(corners);
    var min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
    var max = min;
    for (int i = 1; i < corners.Length; i++) {
      var point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
      min = Vector2.Min(min, point);
      max = Vector2.Max(max, point);
    }
    return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
  }

  // The name goes on the row left of the chat if there is room, else right of it, else below
  // or above it.
  internal static bool TryPlace(Rect safe, Rect chat, float rowY, Vector2 size, float gap,
      out Vector2 position) {
    // The pivot is the label's left-middle point, so y is a centre clamped to keep the whole label
    // height inside the safe area. Sides are tried left, right, below, above. For example, with
    // safe x 0 to 1920, chat xMin 500, gap 6 and width 200, 500-6-200=294 fits, so x=294. Below
    // and above keep the clamped chat.xMin as x, and false means no side fits.
    float y = Mathf.Clamp(rowY, safe.yMin + size.y / 2, safe.yMax - size.y / 2);
    float x = Mathf.Clamp(chat.xMin, safe.xMin, safe.xMax - size.x);
    if (chat.xMin - gap - size.x >= safe.xMin) x = chat.xMin - gap - size.x;
    else if (chat.xMax + gap + size.x <= safe.xMax) x = chat.xMax + gap;
    else if (chat.yMin - gap - size.y >= safe.yMin) y = chat.yMin - gap - size.y / 2;
    else if (chat.yMax + gap + size.y <= safe.yMax) y = chat.yMax + gap + size.y / 2;
    else {
      position = default;
      return false;
    }
    position = new Vector2(x, y);
    return true;
  }

  // Returns the visible message box the name was placed beside, or null.
  internal TMP_InputField Show(string source, string language, bool automatic, bool processing,
      float now, string note = null, bool urgent = false) {
    // A rescan happens when the timer runs out or the scene changes; the interval is 0.5 s while
    // no field is found and 3 s once one is.
    int loaded = SceneManager.GetActiveScene().handle;
    if (now >= nextScan || loaded != scene) {
      Scan();
      scene = loaded;
      nextScan = now + (fields.Count == 0 ? 0.5f : 3f);
    }
    // A new label starts with a reset colour, text and width cache so everything is applied to it
    // afresh.
    if (label == null) {
      previousLanguage = previousNote = "\0";
      shownColor = null;
      measuredItems = null;
      overlay = new GameObject("STRAFCHAT overlay", typeof(RectTransform), typeof(Canvas))
        .GetComponent<Canvas>();
      overlay.renderMode = RenderMode.ScreenSpaceOverlay;
      overlay.sortingOrder = 30000;
      label = new GameObject("STRAFCHAT language", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
      label.transform.SetParent(overlay.transform, false);
      // The overlay has no scaler and the anchors sit at bottom-left, so anchoredPosition is in
      // screen pixels, the same space as Bounds and Screen.safeArea.
      label.rectTransform.anchorMin = label.rectTransform.anchorMax = Vector2.zero;
      label.rectTransform.pivot = new Vector2(0f, 0.5f);
      label.fontStyle = FontStyles.Normal;
      label.raycastTarget = false;
      label.richText = true;
    }
    var safe = Screen.safeArea;

    var chat = new Rect();
    // The colour is applied only when ChatText.Shown changes and parses. An unparsable value keeps
    // the old tint and is parsed again on the next call.
    if (shownColor != ChatText.Shown && ColorUtility.TryParseHtmlString(ChatText.Shown, out var tint)) {
      label.color = tint;
      shownColor = ChatText.Shown;
    }
    // This is the size used when no chat is found: 1080 px tall gives 18, and small screens get at
    // least 14.
    float fontSize = Mathf.Max(14f, Screen.height / 60f);
    float rowY = 0f;
    TMP_InputField chosen = null;
    // A focused visible field wins over a visible field, which wins over a visible panel alone.
    int chosenRank = 0;
    for (int index = 0; index < fields.Count; index++) {
      var field = fields[index];
      if (field == null || field.textComponent == null) continue;
      var canvas = field.textComponent.canvas ?? field.GetComponentInParent<Canvas>();
      if (canvas == null || !canvas.isActiveAndEnabled) continue;
      // Overlay canvases need a null camera for WorldToScreenPoint.
      Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
      var bounds = Bounds(field.transform as RectTransform, camera);
      var panel = panels[index];
      bool hasPanel = panel != null && panel.gameObject.activeInHierarchy;
      var panelBounds = hasPanel ? Bounds(panel, camera) : bounds;
      // Anything 1 px or smaller, or wholly outside the safe area, counts as hidden.
      bool fieldVisible = field.isActiveAndEnabled && bounds.width > 1f && bounds.height > 1f
        && safe.Overlaps(bounds);
      bool panelVisible = hasPanel && panelBounds.width > 1f && panelBounds.height > 1f
        && safe.Overlaps(panelBounds);
      if (!fieldVisible && !panelVisible) continue;
      int rank = fieldVisible ? (field.isFocused ? 3 : 2) : 1;
      if (rank > chosenRank) {
        chosenRank = rank;
        chosen = field;
        // When both are visible the label must clear their union, so it is placed beside the whole
        // chat box rather than only the input line.
        chat = fieldVisible && panelBounds.width > 1f && panelBounds.height > 1f && safe.Overlaps(panelBounds)
          ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, panelBounds.xMin), Mathf.Min(bounds.yMin, panelBounds.yMin),
            Mathf.Max(bounds.xMax, panelBounds.xMax), Mathf.Max(bounds.yMax, panelBounds.yMax))
          : fieldVisible ? bounds : panelBounds;
        // On-screen height over local height gives the field's pixel scale. A 40-unit field drawn
        // 60 px tall gives 1.5, so the size is the input's font size times RowToInputSize times
        // 1.5. A collapsed field falls back to the canvas scale factor.
        float scale = bounds.height > 1f ? bounds.height
          / Mathf.Max(1f, (field.transform as RectTransform).rect.height) : canvas.scaleFactor;
        fontSize = Mathf.Max(1f, field.textComponent.fontSize * ChatText.RowToInputSize * scale);
        // With only the panel visible, the label row sits one font size above the panel's bottom
        // edge.
        rowY = fieldVisible ? bounds.center.y : panelBounds.yMin + fontSize;
      }
    }
    var chatFont = chosen == null ? TMP_Settings.defaultFontAsset : chosen.textComponent.font;
    if (label.font != chatFont || previousLanguage != language || previousSource != source
        || previousAuto != automatic || previousNote != note || label.fontSize != fontSize) {
      if (chatFont != null) label.font = chatFont;
      label.fontSize = fontSize;
      // Not every font can draw the arrow.
      var arrow = label.font != null && label.font.HasCharacter('→', true, true) ? "→" : "->";
      // For example, automatic "de" from "en" gives "en→auto(de)", while manual "de" with source
      // "de" gives just "de".
      var languageText = language == null ? ""
        : automatic ? "auto(" + language + ")" : language;
      if (source != null && language != null && (automatic || source != language))
        languageText = source + arrow + languageText;
      previousSource = source;
      bool hasNote = !string.IsNullOrEmpty(note);
      display = !hasNote ? languageText : languageText.Length == 0 ? note : note + "  " + languageText;
      // Right of the chat, the languages come first so they sit next to it.
      mirrored = !hasNote ? languageText : languageText.Length == 0 ? note : languageText + "  " + note;
      previousNote = note;
      // The extra " W" reserves room for the spinner and its space, and 2 px more guard against
      // clipping.
      width = Mathf.Ceil(label.GetPreferredValues(display + " W").x) + 2f;
      previousLanguage = language;
      previousAuto = automatic;
      previousFrame = -2;
    }
    var size = new Vector2(width, fontSize * 1.6f);
    float gap = Mathf.Max(4f, fontSize * 0.35f);
    // This is the top-right corner of the safe area. Without a chat field the label shows there
    // only when urgent or while the list is open.
    var position = new Vector2(safe.xMax - width - gap, safe.yMax - size.y / 2 - gap);
    label.enabled = chosen == null ? urgent || pickerItems != null
      : TryPlace(safe, chat, rowY, size, gap, out position);
    // Right of the chat the text is left-aligned so it hugs the chat; on the left it is
    // right-aligned for the same reason.
    bool mirror = chosen != null && position.x >= chat.xMax;
    if (mirror != rightOfChat) {
      rightOfChat = mirror;
      previousFrame = -2;
    }
    label.alignment = mirror
      ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;

    // The spinner advances 8 frames a second through 4 characters: now=1.3 gives 10 % 4 = 2, which
    // is '-'. It sits on the side away from the chat, and the text is rewritten only when the
    // frame changes.
    int frame = processing ? (int) (now * 8f) % Frames.Length : -1;
    if (frame != previousFrame) {
      label.text = frame < 0 ? (mirror ? mirrored : display)
        : mirror ? mirrored + " " + Frames[frame] : Frames[frame] + " " + display;
      previousFrame = frame;
    }

    if (label.rectTransform.sizeDelta != size) label.rectTransform.sizeDelta = size;
    if (label.rectTransform.anchoredPosition != position)
      label.rectTransform.anchoredPosition = position;
    if (pickerItems != null) ShowPicker(safe, position, size, gap, mirror);
    return chosen;
  }

  // The language list, above the name or below it where there is no room above.
  void ShowPicker(Rect safe, Vector2 at, Vector2 extent, float gap, bool right) {
    // The popup is built once: a background, a masked list holding the highlight band and 8 name
    // and native-name row pairs, and a scroll track and thumb.
    if (picker == null) {
      picker = new GameObject("STRAFCHAT language picker",
        typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform as RectTransform;
      picker.SetParent(overlay.transform, false);
      picker.pivot = picker.anchorMin = picker.anchorMax = Vector2.zero;
      var image = picker.GetComponent<UnityEngine.UI.Image>();
      image.raycastTarget = false;
      // The first fairly opaque chat panel's colour, else translucent black.
      var background = new Color(0f, 0f, 0f, 0.45f);
      foreach (var panel in panels) {
        var graphic = panel == null ? null : panel.GetComponent<UnityEngine.UI.Image>();
        if (graphic == null || graphic.color.a < 0.2f) continue;
        background = graphic.color;
        break;
      }
      image.color = background;
      // RectMask2D clips rows that are scrolled partly outside the list.
      pickerList = new GameObject("List", typeof(RectTransform), typeof(UnityEngine.UI.RectMask2D)).transform as RectTransform;
      pickerList.SetParent(picker, false);
      pickerList.pivot = new Vector2(0f, 1f);
      pickerList.anchorMin = pickerList.anchorMax = new Vector2(0f, 1f);
      // The band is created before the rows under the same parent, so it draws behind them.
      pickerBand = Bar("Highlight", Color.white, pickerList);
      scrollTrack = Bar("Scroll", new Color(1f, 1f, 1f, 0.12f), picker);
      scrollThumb = Bar("Thumb", new Color(1f, 1f, 1f, 0.55f), picker);
      for (int row = 0; row < PickerRows; row++) {
        pickerRows[row] = Row("Row");
        pickerNativeRows[row] = Row("Native");
      }
    }
    picker.gameObject.SetActive(true);
    // With label 18 on a 1080 px screen, size = max(17.1, 16.875) rounds to 17, giving rowHeight
    // 26, pad 12 and card 8.
    float size = Mathf.Round(Mathf.Max(label.fontSize * 0.95f, Screen.height / 64f));
    float rowHeight = Mathf.Round(size * 1.5f);
    float pad = Mathf.Round(size * 0.7f);
    float card = Mathf.Round(size * 0.45f);
    // Widths are measured again only when the list or the size changes.
    if (measuredItems != pickerItems || measuredSize != size) {
      MeasurePicker(size);
      measuredItems = pickerItems;
      measuredSize = size;
    }
    float visible = Mathf.Min(PickerVisible, pickerItems.Length);
    // The selected item is kept two rows below the top where possible. With 10 items and item 9
    // selected, top = clamp(7, 0, 3.5) = 3.5 and first = 3. Item 3 then sits half a row above the
    // list and is clipped.
    float top = Mathf.Clamp(pickerSelected - 2f, 0f, pickerItems.Length - visible);
    int first = Mathf.FloorToInt(top);
    float height = Mathf.Round(visible * rowHeight);
    pickerList.anchoredPosition = new Vector2(0f, -card);
    pickerList.sizeDelta = new Vector2(pad * 2 + pickerWidth, height);

    for (int index = 0; index < PickerRows; index++) {
      var row = pickerRows[index];
      var nativeRow = pickerNativeRows[index];
      int item = first + index;
      row.enabled = item < pickerItems.Length && index < visible + 1;
      nativeRow.enabled = row.enabled && nativeFonts[item] != null;
      if (!row.enabled) continue;
      // The native name gets room first, but the name keeps at least 40% of the width; anything
      // longer ends in an ellipsis.
      float nameWidth = nativeRow.enabled
        ? Mathf.Min(nameWidths[item], Mathf.Max(pickerWidth * 0.4f,
            pickerWidth - Spacing(size) - nativeWidths[item]))
        : pickerWidth;
      // Rows snap to whole pixels.
      float y = Mathf.Round(-(item - top) * rowHeight);
      bool selected = item == pickerSelected;
      var tint = new Color(1f, 1f, 1f, selected ? 1f : 0.6f);
      if (selected) {
        pickerBand.GetComponent<UnityEngine.UI.Image>().color = new Color(
          label.color.r, label.color.g, label.color.b, 0.35f);
        pickerBand.sizeDelta = new Vector2(pad * 2 + pickerWidth, rowHeight);
        pickerBand.anchoredPosition = new Vector2(0f, y);
      }
      if (row.font != label.font && label.font != null) row.font = label.font;
      row.fontSize = size;
      row.text = pickerItems[item];
      row.color = tint;
      row.rectTransform.sizeDelta = new Vector2(nameWidth, rowHeight * 2f);
      // Rows are two rows tall with their top half a row above y, so their midline falls in the
      // middle of the band row.
      row.rectTransform.anchoredPosition = new Vector2(pad, y + rowHeight / 2f);
      if (nativeRow.enabled) {
        float pairGap = nameWidth + Spacing(size);
        if (nativeRow.font != nativeFonts[item]) nativeRow.font = nativeFonts[item];
        nativeRow.fontSize = size;
        nativeRow.text = pickerNatives[item];
        nativeRow.color = new Color(tint.r, tint.g, tint.b, tint.a * 0.7f);
        nativeRow.rectTransform.sizeDelta = new Vector2(pickerWidth - pairGap, rowHeight * 2f);
        nativeRow.rectTransform.anchoredPosition = new Vector2(pad + pairGap, y + rowHeight / 2f);
      }
    }
    bool scrolling = pickerItems.Length > visible;
    float thickness = Mathf.Max(2f, Mathf.Round(size * 0.18f));
    scrollTrack.gameObject.SetActive(scrolling);
    scrollThumb.gameObject.SetActive(scrolling);
    if (scrolling) {
      // The thumb is proportional to the visible share, at least twice the bar thickness, and
      // travels height-thumb as top goes from 0 to the last scroll offset. For 20 items, 169 px
      // high and top 8: thumb = 169*6.5/20 ≈ 54.9 and sweep ≈ 114.1*8/13.5 ≈ 67.6.
      float thumb = Mathf.Max(thickness * 2f, height * visible / pickerItems.Length);
      float sweep = (height - thumb) * top / (pickerItems.Length - visible);
      float scrollX = pad + pickerWidth + card;
      scrollTrack.sizeDelta = new Vector2(thickness, height);
      scrollTrack.anchoredPosition = new Vector2(scrollX, -card);
      scrollThumb.sizeDelta = new Vector2(thickness, thumb);
      scrollThumb.anchoredPosition = new Vector2(scrollX, -card - sweep);
    }
    var popup = new Vector2(pad * 2 + pickerWidth + (scrolling ? card + thickness : 0f),
      height + card * 2);
    // When the label is right of the chat, the popup's left edge lines up with the label;
    // otherwise its right edge lines up with the label's right edge.
    float x = right ? at.x : at.x + extent.x - popup.x;
    float popupY = at.y + extent.y / 2 + gap;
    // The list goes above the label and flips below if it would cross the safe area's top. It is
    // then clamped into the safe area either way.
    if (popupY + popup.y > safe.yMax) popupY = at.y - extent.y / 2 - gap - popup.y;
    picker.sizeDelta = popup;
    picker.anchoredPosition = new Vector2(Mathf.Clamp(x, safe.xMin, safe.xMax - popup.x),
      Mathf.Clamp(popupY, safe.yMin, safe.yMax - popup.y));
  }

  static float Spacing(float size) {
    return Mathf.Round(size * 0.5f);
  }

  // Widths are measured once per list and size, not every frame while the list is open.
  void MeasurePicker(float size) {
    // The first row pair serves as the measuring tool, so this runs only after ShowPicker has
    // created the rows.
    int count = pickerItems.Length;
    nativeFonts = new TMP_FontAsset[count];
    nameWidths = new float[count];
    nativeWidths = new float[count];
    var widths = new float[count];
    var name = pickerRows[0];
    var native = pickerNativeRows[0];
    if (name.font != label.font && label.font != null) name.font = label.font;
    name.fontSize = native.fontSize = size;
    for (int index = 0; index < count; index++) {
      nameWidths[index] = widths[index] = Mathf.Ceil(name.GetPreferredValues(pickerItems[index]).x);
      // A missing or short natives array gives null, which yields no font and so no native column
      // for that item.
      string value = pickerNatives == null || index >= pickerNatives.Length ? null : pickerNatives[index];
      nativeFonts[index] = GameFonts.For(value, label.font);
      if (nativeFonts[index] == null) continue;
      if (native.font != nativeFonts[index]) native.font = nativeFonts[index];
      nativeWidths[index] = Mathf.Ceil(native.GetPreferredValues(value).x) + 2f;
      widths[index] += Spacing(size) + nativeWidths[index];
    }
    // nameWidths keep the per-item widths; only the widths copy is sorted. With 10 items the index
    // is ceil(9)-1 = 8, the 9th narrowest; with 20 it is 17.
    Array.Sort(widths);
    // The 90th percentile keeps one outlying label from widening every row; longer rows are
    // cut with an ellipsis. An empty list has no rows to measure.
    pickerWidth = (count == 0 ? 0f : widths[Mathf.Clamp(Mathf.CeilToInt(count * 0.9f) - 1, 0, count - 1)]) + 2f;
  }

  TextMeshProUGUI Row(string name) {
    var row = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
    row.transform.SetParent(pickerList, false);
    row.rectTransform.pivot = new Vector2(0f, 1f);
    row.rectTransform.anchorMin = row.rectTransform.anchorMax = new Vector2(0f, 1f);
    row.raycastTarget = false;
    // Ellipsis overflow without wrapping keeps each row on one line.
    row.richText = false;   // An endonym's own markup characters, if any, must render literally.
    row.enableWordWrapping = false;
    row.overflowMode = TextOverflowModes.Ellipsis;
    row.alignment = TextAlignmentOptions.MidlineLeft;
    return row;
  }

  static RectTransform Bar(string name, Color color, Transform parent) {
    var bar = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image))
      .transform as RectTransform;
    bar.SetParent(parent, false);
    bar.pivot = new Vector2(0f, 1f);
    bar.anchorMin = bar.anchorMax = new Vector2(0f, 1f);
    var image = bar.GetComponent<UnityEngine.UI.Image>();
    image.color = color;
    image.raycastTarget = false;
    return bar;
  }
}
