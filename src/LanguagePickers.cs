using ModMenu.Behaviours.OptionList.Dummies;
using UnityEngine;

namespace Strafchat;

/// <summary>
/// The mod menu's pickers for the language settings, which show the choices they were built with.
/// </summary>
internal static class LanguagePickers
{
  /// <summary>
  /// Gives every open picker of this plugin's settings the choices its entry holds now, after a
  /// model change replaced them.
  /// </summary>
  internal static void Refresh() {
    foreach (var picker in Object.FindObjectsOfType<DropdownDummy>())
      if (picker.Entry?.Description.AcceptableValues is PickerValues<string> values)
        picker.SetOptions(values.AcceptableValues);
  }
}
