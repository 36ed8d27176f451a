using System.Linq;

namespace Strafchat;

internal static partial class TranslationCheck
{
	/// <summary>
	/// The letters of <paramref name="text"/> alone, lowercased: "Don't GO!" gives "dontgo".
	/// </summary>
	internal static string Letters(string text)
	{
		return new string(text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
	}
}
