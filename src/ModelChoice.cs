/*
 * Defines the fixed catalogue of downloadable models and picks one from a saved setting. Each
 * entry has a main model file and may also have a projector file. The constructor joins the shared
 * base URL with each remote file name, and Find falls back to the first entry when nothing
 * matches.
 */
using System;
using System.Linq;

namespace Strafchat;

internal sealed class ModelChoice
{
	/// <summary>
	/// Entries are positional constructor calls, and their order matters because Find returns the
	/// first match and defaults to index 0. The second entry passes "gemma" as its language set, so
	/// it shares the first entry's set. The third has no projector, so its SupportsVoice is false.
	/// </summary>
	internal static readonly ModelChoice[] Available = new ModelChoice[]
	{
		new ModelChoice("gemma", "Gemma 4 E2B", "Balanced", "gemma-4-E2B-it-Q4_K_M.gguf", "https://huggingface.co/unsloth/gemma-4-E2B-it-GGUF/resolve/0314792d7f1f7e229411f620751375812bb9faf2/", "740185b21d22ceb83a11c3aa62ad5842ef32c70f6096d756bbee85a1e4ec34b8", 3106738272L, disableThinking: true, translationInstruction: false, "gemma-4-E2B-it-mmproj-F16.gguf", "mmproj-F16.gguf", "140be8d7849741f88c50757d529b84373ee8e27052cc2236855b537f4a8215fa", 985654080L, null),
		new ModelChoice("gemma-e4b", "Gemma 4 E4B", "Best quality, slow", "gemma-4-E4B-it-Q4_K_M.gguf", "https://huggingface.co/unsloth/gemma-4-E4B-it-GGUF/resolve/bfc15c382204943c3a8fff0c750b94ae2364d7a3/", "85a896a047553e842f25297ee5b031d64ff30147d9c4af17b1e4b394cd1fab87", 4977171584L, disableThinking: true, translationInstruction: false, "gemma-4-E4B-it-mmproj-F16.gguf", "mmproj-F16.gguf", "ddf46c21d7078e95338cfc22306b19b276a29a5ad089023449dd54d4b6170a51", 990372672L, "gemma"),
		new ModelChoice("tencent", "Tencent Hy-MT2-1.8B", "Slightly faster", "Hy-MT2-1.8B-Q4_K_M.gguf", "https://huggingface.co/tencent/Hy-MT2-1.8B-GGUF/resolve/a0c709d9fac510f2c807aa3af52872340dc37a4a/", "dc5f44fcf1fa496ee7ad725982c0c8c553a4de00259b53af84c4b89fb0c06699", 1133080448L, disableThinking: false, translationInstruction: true)
	};

	internal readonly string Id;

	internal readonly string Name;

	internal readonly string Hint;

	internal readonly string FileName;

	internal readonly string Url;

	internal readonly string Hash;

	internal readonly long Bytes;

	internal readonly bool DisableThinking;

	internal readonly bool TranslationInstruction;

	internal readonly string LanguageSet;

	internal readonly string ProjectorFile;

	internal readonly string ProjectorUrl;

	internal readonly string ProjectorHash;

	internal readonly long ProjectorBytes;

	internal bool SupportsVoice => ProjectorFile != null;

	/// <summary>
	/// The projector URL uses projectorSource as the remote name while ProjectorFile keeps the
	/// local name, so the two differ in the first two entries. Url stays null when baseUrl is null,
	/// but ProjectorUrl is built by plain concatenation either way.
	/// </summary>
	private ModelChoice(string id, string name, string hint = null, string fileName = null, string baseUrl = null, string hash = null, long bytes = 0L, bool disableThinking = false, bool translationInstruction = false, string projector = null, string projectorSource = null, string projectorHash = null, long projectorBytes = 0L, string languageSet = null)
	{
		LanguageSet = languageSet ?? id;
		if (projector != null)
		{
			ProjectorFile = projector;
			ProjectorUrl = baseUrl + projectorSource;
			ProjectorHash = projectorHash;
			ProjectorBytes = projectorBytes;
		}
		Id = id;
		Name = name;
		Hint = hint;
		FileName = fileName;
		Url = baseUrl == null ? null : baseUrl + fileName;
		Hash = hash;
		Bytes = bytes;
		DisableThinking = disableThinking;
		TranslationInstruction = translationInstruction;
	}

	/// <summary>
	/// Matches the trimmed saved value by a prefix of the display name or by exact id, both
	/// case-insensitive. For example "gemma-e4b" or "Gemma 4 E4B (slow)" selects the second entry,
	/// and null or unknown text selects the first.
	/// </summary>
	internal static ModelChoice Find(string saved)
	{
		return Available.FirstOrDefault(m => saved != null && (saved.Trim().StartsWith(m.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(saved.Trim(), m.Id, StringComparison.OrdinalIgnoreCase))) ?? Available[0];
	}
}
