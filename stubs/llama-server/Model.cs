// The stand-in llama-server's "model": Debian's apertium translates text for the language pair the
// prompt names, Debian's pocketsphinx_continuous transcribes audio. Either missing, the text comes back
// unchanged and audio as "-".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LlamaServerStandIn;

internal static class Model {
	private const int Limit=10_000;
	private const string Recognizer="pocketsphinx_continuous";
	// The text follows these in the TranslationInstruction forms
	private static readonly string[] TextAfter=["Output only the translation:\n","[Source Text]\n"];
	private static readonly Regex Labeled=new(@"^(\p{Lu}[^.,:;\n]*) message to translate into (\p{Lu}[^.,:;\n]*):\n");
	private static readonly Regex Into=new(@"\binto (\p{Lu}[^.,:;\n]*)"), Source=new(@"\bSource: (\p{Lu}[^.,:;\n]*)");
	private static readonly Regex Marker=new(@"(ZXQ[0-9]+QXZ)");
	// Installed apertium modes such as "eng-spa" or "spa-eng_US"
	private static readonly Lazy<string[]> Modes=new(()=>Run("apertium",["-l"],null)?
		.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries)??[]);

	internal static string Tools()=>(Modes.Value.Length>0?"apertium pairs: "+string.Join(' ',Modes.Value)
			:"apertium or its pairs not installed: text is answered unchanged")
		+(Environment.GetEnvironmentVariable("PATH")?.Split(':').Any(folder=>File.Exists(Path.Combine(folder,Recognizer)))==true
			?"; "+Recognizer+" found":"; "+Recognizer+" not installed: audio is answered \"-\"");

	// A language's English name to its ISO 639-3 and 639-1 codes, which apertium's mode names use
	private static string[] Codes(string name)=>CultureInfo.GetCultures(CultureTypes.NeutralCultures)
		.Where(culture=>string.Equals(culture.EnglishName,name.Trim(),StringComparison.OrdinalIgnoreCase))
		.SelectMany(culture=>new[] { culture.ThreeLetterISOLanguageName, culture.TwoLetterISOLanguageName }).ToArray();

	private static string[] Side(string mode, int side)=>mode.Split('_')[0].Split('-') is { Length: 2 } pair?[pair[side]]:[];

	internal static string Translate(string prompt, string user) {
		string text=user;
		string[] source=null, target=null;
		Match label=Labeled.Match(user);
		if (label.Success) {
			source=Codes(label.Groups[1].Value);
			target=Codes(label.Groups[2].Value);
			text=user[label.Length..];
		} else if (TextAfter.Select(marker=>(marker, at: user.IndexOf(marker,StringComparison.Ordinal))).FirstOrDefault(found=>found.at>=0) is { marker: not null } found) {
			text=user[(found.at+found.marker.Length)..];
		}
		target??=Into.Matches(prompt).Select(match=>Codes(match.Groups[1].Value)).FirstOrDefault(codes=>codes.Length>0);
		if (source==null&&Source.Match(prompt) is { Success: true } named) {
			source=Codes(named.Groups[1].Value);
		}
		// Markers pass through: only the text between them is translated
		string[] pieces=Marker.Split(text);
		string words=string.Join("\n",pieces.Where((piece, i)=>i%2==0&&piece.Any(char.IsLetter)));
		if (target==null||target.Length==0||words.Length==0||source!=null&&source.Intersect(target).Any()) {
			return text;
		}
		// One mode a pair, the plain one before its variants
		string[] modes=Modes.Value.Where(mode=>Side(mode,1).Intersect(target).Any()&&!Side(mode,0).Intersect(target).Any()
				&&(source==null||Side(mode,0).Intersect(source).Any()))
			.GroupBy(mode=>mode.Split('_')[0]).Select(pair=>pair.OrderBy(mode=>mode.Length).First()).ToArray();
		string chosen=modes.FirstOrDefault();
		if (source==null) {
			// The pair that leaves the fewest words unknown (apertium marks them with '*'), if it knows any
			chosen=modes.Select(mode=>(mode, output: Run("apertium",[mode],words)))
				.Where(tried=>tried.output!=null)
				.Select(tried=>(tried.mode, words: tried.output.Split((char[])null,StringSplitOptions.RemoveEmptyEntries).Where(word=>word.Any(char.IsLetter)).ToArray()))
				.Select(tried=>(tried.mode, unknown: tried.words.Count(word=>word.StartsWith('*')), known: tried.words.Count(word=>!word.StartsWith('*'))))
				.Where(tried=>tried.known>0).OrderBy(tried=>tried.unknown).ThenByDescending(tried=>tried.known)
				.Select(tried=>tried.mode).FirstOrDefault();
		}
		if (chosen==null) {
			return text;
		}
		Program.Log($"srv  translate: apertium {chosen}");
		return string.Concat(pieces.Select((piece, i)=>i%2==1||!piece.Any(char.IsLetter)?piece:Around(piece,chosen)));
	}

	// Keeps the spaces around a piece, which apertium would drop
	private static string Around(string piece, string mode) {
		string core=piece.Trim();
		string translated=Run("apertium",["-u",mode],core)?.Trim();
		return string.IsNullOrEmpty(translated)?piece:piece[..piece.IndexOf(core,StringComparison.Ordinal)]+translated
			+piece[(piece.IndexOf(core,StringComparison.Ordinal)+core.Length)..];
	}

	// The transcript, a new line and the language of the recognizer's acoustic model (US English); "-" when nothing is heard
	internal static string Hear(byte[] wav) {
		string file=Path.Combine(Path.GetTempPath(),"llama-server-"+Guid.NewGuid().ToString("N")+".wav");
		try {
			File.WriteAllBytes(file,wav);
			string heard=Run(Recognizer,["-infile",file,"-logfn","/dev/null"],null);
			heard=heard==null?"":string.Join(' ',heard.Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries));
			return heard.Length==0?"-":heard+"\nen";
		} finally {
			File.Delete(file);
		}
	}

	// A program's standard output, or null when it is missing, fails or runs past the limit
	private static string Run(string program, string[] arguments, string input) {
		ProcessStartInfo start=new(program) {
			UseShellExecute=false, RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true,
			StandardInputEncoding=new UTF8Encoding(false), StandardOutputEncoding=Encoding.UTF8,
		};
		foreach (string argument in arguments) {
			start.ArgumentList.Add(argument);
		}
		try {
			using Process process=Process.Start(start);
			Task<string> output=process.StandardOutput.ReadToEndAsync();
			Task<string> errors=process.StandardError.ReadToEndAsync();
			if (input!=null) {
				process.StandardInput.Write(input);
			}
			process.StandardInput.Close();
			if (!process.WaitForExit(Limit)) {
				process.Kill(true);
				Program.Log($"srv  {program} gave no answer within {Limit/1000} s and was stopped");
				return null;
			}
			process.WaitForExit();
			if (process.ExitCode!=0) {
				Program.Log($"srv  {program} exited with code {process.ExitCode}: {errors.Result.Trim()}");
				return null;
			}
			return output.Result;
		} catch (Exception error) when (error is Win32Exception or IOException) {
			return null;
		}
	}
}
