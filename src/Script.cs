using System.Collections.Generic;
using System.Linq;

namespace Strafchat;

/// <summary>
/// The script blocks <see cref="Scripts.Of(char)"/> tells apart, in the order of their code points.
/// </summary>
internal enum Script
{
	Latin, Phonetic, Greek, Cyrillic, CyrillicExtended, Armenian, Hebrew, Arabic, Other,
	Devanagari, Bengali, Indic, Thai, Jamo, Kana, Han, Hangul
}

internal static partial class Scripts
{
	/// <summary>
	/// The distinct scripts of <paramref name="text"/>'s letters, in the order they first appear.
	/// Only letters count, as in <see cref="Has"/>.
	/// </summary>
	internal static IEnumerable<Script> In(string text) =>
		text.Where(char.IsLetter).Select(Of).Distinct();
}
