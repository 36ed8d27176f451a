/*
 * Picks a loaded TextMesh Pro font able to draw a text: the preferred one if it has every
 * non-space character, else the first loaded font that does. Grow turns on multi-atlas textures
 * for dynamic fonts so that added glyphs can spill into new textures.
 */
using System.Linq;
using TMPro;
using UnityEngine;

namespace Strafchat;

// Finds which loaded font can draw a text.
internal static class GameFonts {
  internal static void Grow() {
    foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
        .Where(font => font != null && font.atlasPopulationMode == AtlasPopulationMode.Dynamic
          && !font.isMultiAtlasTexturesEnabled).ToList())
      font.isMultiAtlasTexturesEnabled = true;
  }

  /// <summary>
  /// Returns the first character the font cannot draw, or 0. A null font counts as missing the
  /// first character.
  /// </summary>
  internal static uint Missing(TMP_FontAsset font, string text) {
    if (string.IsNullOrEmpty(text)) return 0;
    if (font == null) return text[0];
    uint[] missing;
    if (font.HasCharacters(text, out missing, true, true)) return 0;
    // Control characters, space, no-break space, zero-width space and ideographic space are
    // ignored when missing.
    foreach (uint character in missing) if (character > 32 && character != 160
        && character != 0x200b && character != 0x3000) return character;
    return 0;
  }

  internal static TMP_FontAsset For(string text, TMP_FontAsset preferred) {
    if (string.IsNullOrEmpty(text)) return null;
    if (preferred != null && Missing(preferred, text) == 0) return preferred;
    foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
      if (candidate != null && Missing(candidate, text) == 0) return candidate;
    return null;
  }
}
