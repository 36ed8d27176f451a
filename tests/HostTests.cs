/*
 * Checks host-side helpers against fixed inputs and real processes. These cover free-memory
 * parsing for Linux and macOS, size text, how the model folder is shown, guarded deletion of model
 * files, model lookup, tying a server process to the game, placing a status row beside the chat,
 * and font coverage. Process tests start /bin/sleep or a renamed copy of it and kill any still
 * running in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using TMPro;
using UnityEngine;
using Xunit;

namespace Strafchat.Tests;

// In the Plugin collection: ModelJobTests sets a slot of ModelChoice.Available for a moment.
[Collection("Plugin")]
public class HostTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance per test, so every test gets a fresh folder, removed with its
	/// contents by Dispose.
	/// </summary>
	readonly string temp = Directory.CreateTempSubdirectory("host-").FullName;

	public void Dispose() => Directory.Delete(temp, true);

	[Fact]
	public void LinuxFree_reads_MemAvailable_in_kB()
	{
		// 8,123,456 kB times 1024 is 8,318,418,944 bytes; MemFree alone, or a MemAvailable line
		// with no number, gives null.
		Assert.Equal(8_318_418_944, Headroom.LinuxFree(["MemTotal:  16000000 kB", "MemAvailable:  8123456 kB"]));
		Assert.Null(Headroom.LinuxFree(["MemTotal:  16000000 kB", "MemFree:  8123456 kB"]));
		Assert.Null(Headroom.LinuxFree(["MemAvailable:"]));
	}

	[Fact]
	public void MacFree_takes_the_percentage_of_the_total()
	{
		Assert.Equal(7_215_545_022, Headroom.MacFree("42\n17179869184\n"));
		// The first line is a percentage and the second the total; a percentage outside 0 to 100
		// or a missing total gives null.
		Assert.Null(Headroom.MacFree("101\n17179869184"));
		Assert.Null(Headroom.MacFree("-1\n17179869184"));
		Assert.Null(Headroom.MacFree("42"));
	}

	[Fact]
	public void Size_prints_decimal_units_with_a_dot()
	{
		var culture = System.Globalization.CultureInfo.CurrentCulture;
		try
		{
			// German culture would print a decimal comma; the expected dots show Size ignores the
			// current culture and steps by 1000 per unit.
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			Assert.Equal("999 B", Headroom.Size(999));
			Assert.Equal("1.0 KB", Headroom.Size(1_000));
			Assert.Equal("2.5 MB", Headroom.Size(2_500_000));
			Assert.Equal("1.1 GB", Headroom.Size(Headroom.DiskMargin));
		}
		finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
	}

	[Fact]
	public void DisplayFolder_maps_Proton_drive_C_and_shortens_home()
	{
		// Under Proton with a compat folder, drive C maps under pfx/drive_c with forward slashes,
		// and home is not shortened.
		Assert.Equal("/data/compat/pfx/drive_c/users/steamuser/models",
			ModelCache.DisplayFolder(@"C:\users\steamuser\models", @"C:\users\steamuser", true, "/data/compat/"));
		// Without a compat folder, the home prefix, matched without case, becomes %USERPROFILE%.
		Assert.Equal(@"%USERPROFILE%\models", ModelCache.DisplayFolder(@"C:\Users\Ann\models", @"c:\users\ann", true, null));
		Assert.Equal("~/.cache/models", ModelCache.DisplayFolder("/home/ann/.cache/models", "/home/ann", false, "/data/compat"));
		// Home matches only up to a separator, home itself stays whole, and an empty home changes
		// nothing.
		Assert.Equal("/home/ann2/models", ModelCache.DisplayFolder("/home/ann2/models", "/home/ann", false, null));
		Assert.Equal("/home/ann", ModelCache.DisplayFolder("/home/ann", "/home/ann", false, null));
		Assert.Equal("/home/ann/models", ModelCache.DisplayFolder("/home/ann/models", "", false, null));
	}

	[Fact]
	public void ModelCache_sizes_and_deletes_regular_files_only()
	{
		var file = Path.Combine(temp, "model.gguf");
		File.WriteAllBytes(file, new byte[1234]);
		// Size gives 0 for a missing file or folder and leaves the file in place.
		Assert.Equal(1234, ModelCache.Size("model.gguf", temp));
		Assert.True(File.Exists(file));
		Assert.Equal(0, ModelCache.Size("other.gguf", temp));
		Assert.Equal(0, ModelCache.Size("model.gguf", Path.Combine(temp, "missing")));

		Directory.CreateDirectory(Path.Combine(temp, "folder.gguf"));
		// Delete refuses a folder, a symbolic link and a path through a linked folder, throwing
		// IOException and keeping the file.
		Assert.Throws<IOException>(() => ModelCache.Delete("folder.gguf", temp));
		File.CreateSymbolicLink(Path.Combine(temp, "link.gguf"), file);
		Assert.Throws<IOException>(() => ModelCache.Delete("link.gguf", temp));
		var redirected = Path.Combine(temp, "redirected");
		Directory.CreateSymbolicLink(redirected, temp);
		Assert.Throws<IOException>(() => ModelCache.Delete("model.gguf", redirected));
		Assert.True(File.Exists(file));

		// On success Delete returns the bytes removed.
		Assert.Equal(1234, ModelCache.Delete("model.gguf", temp));
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void ModelChoice_Find_matches_name_prefix_or_id_else_the_first()
	{
		// Names match trimmed and without case, and null falls back to the first choice.
		Assert.Same(ModelChoice.Available[1], ModelChoice.Find(" gemma 4 e4b (Best quality, slow) "));
		Assert.Same(ModelChoice.Available[2], ModelChoice.Find(" TENCENT "));
		Assert.Same(ModelChoice.Available[1], ModelChoice.Find("gemma-e4b"));
		Assert.Same(ModelChoice.Available[0], ModelChoice.Find("Tencent Hy"));
		Assert.Same(ModelChoice.Available[0], ModelChoice.Find(null));
	}

	/// <summary>
	/// The default argument keeps sleep alive 30 seconds, long enough for each test.
	/// </summary>
	static Process Start(string program, string arguments = "30") =>
		Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });

	// A copy of sleep whose process name holds "llama".
	string LlamaSleep()
	{
		var copy = Path.Combine(temp, "llama-sleep");
		File.Copy("/bin/sleep", copy);
		return copy;
	}

	[Fact]
	public void Sweep_stops_only_a_llama_server_whose_game_is_gone()
	{
		var pidFile = Path.Combine(temp, "llama-server.pid");
		int self = Environment.ProcessId;
		var logged = new System.Collections.Generic.List<string>();
		using var game = Start("/bin/sleep");
		using var llama = Start(LlamaSleep());
		using var other = Start("/bin/sleep");
		try
		{
			// The pid file holds the server pid and then the game pid; an unreadable game pid
			// leaves the file in place.
			File.WriteAllText(pidFile, llama.Id + " x");
			ServerTether.Sweep(temp, logged.Add);
			Assert.True(File.Exists(pidFile));

			// While the game is alive, the file is removed but the server keeps running.
			File.WriteAllText(pidFile, llama.Id + " " + game.Id);
			ServerTether.Sweep(temp, logged.Add);
			Assert.False(File.Exists(pidFile));
			Assert.False(llama.WaitForExit(300));

			// This game's own pid counts as gone.
			File.WriteAllText(pidFile, other.Id + " " + self);
			// A process whose name lacks llama is not stopped, and nothing is logged.
			ServerTether.Sweep(temp, logged.Add);
			Assert.False(other.WaitForExit(300));
			Assert.Empty(logged);

			// A llama process whose game is gone is killed, with one log line, and the file is
			// removed.
			File.WriteAllText(pidFile, llama.Id + " " + self);
			ServerTether.Sweep(temp, logged.Add);
			Assert.True(llama.WaitForExit(5000));
			Assert.Single(logged);
			Assert.False(File.Exists(pidFile));
		}
		finally
		{
			foreach (var child in new[] { game, llama, other }) if (!child.HasExited) child.Kill();
		}
	}

	[Fact]
	public void Watch_stops_the_server_once_the_game_exits()
	{
		using var game = Start("/bin/sleep");
		using var server = Start("/bin/sleep");
		try
		{
			// Watch returns at once, and the server lives until the game exits, then stops within
			// five seconds.
			ServerTether.Watch(server.Id, game.Id);
			Assert.False(server.WaitForExit(500));
			game.Kill();
			Assert.True(server.WaitForExit(5000));
		}
		finally
		{
			foreach (var child in new[] { game, server }) if (!child.HasExited) child.Kill();
		}
	}

	[Fact]
	public void TryPlace_goes_left_right_below_above_else_fails()
	{
		var safe = new Rect(0, 0, 1000, 1000);
		var size = new Vector2(100, 20);
		Vector2 Place(Rect chat, float rowY)
		{
			Assert.True(ChatInputStatus.TryPlace(safe, chat, rowY, size, 5, out var position));
			return position;
		}
		// The chat spans x 300 to 700, so left of it is 300 - 5 - 100 = 195, at the row's own y.
		Assert.Equal(new Vector2(195, 150), Place(new Rect(300, 100, 400, 200), 150));
		// The row is kept inside the safe area.
		Assert.Equal(new Vector2(195, 990), Place(new Rect(300, 100, 400, 200), 995));
		// Left would start at -55, so the row goes right, at 450 + 5.
		Assert.Equal(new Vector2(455, 150), Place(new Rect(50, 100, 400, 200), 150));
		// Both sides are out, so it goes below, at 300 - 5 - 10 = 285, with x pulled in to 0.
		Assert.Equal(new Vector2(0, 285), Place(new Rect(-50, 300, 1100, 200), 400));
		// Below would be 10 - 15 = -5, so it goes above, at 500 + 5 + 10.
		Assert.Equal(new Vector2(50, 515), Place(new Rect(50, 10, 900, 490), 400));
		// No place fits, and the out value is default.
		Assert.False(ChatInputStatus.TryPlace(safe, new Rect(50, 10, 900, 980), 400, size, 5, out var none));
		Assert.Equal(default, none);
	}

	[Fact]
	public void Picker_opens_with_an_empty_list()
	{
		var status = new ChatInputStatus();
		// An empty list must still open the picker object, found by its name.
		status.Picker(Array.Empty<string>(), null, 0);
		status.Show(null, "en", false, false, 0f);
		Assert.NotNull(GameObject.Find("STRAFCHAT language picker"));
		status.Clear();
	}

	[Fact]
	public void Missing_gives_the_first_drawable_character_the_font_lacks()
	{
		var font = TMP_Settings.defaultFontAsset;
		// 0 means nothing is missing. Control characters and the ideographic space are skipped, a
		// null font lacks every character, and empty text gives 0.
		Assert.Equal(0u, GameFonts.Missing(font, "gg wp"));
		Assert.Equal(0u, GameFonts.Missing(font, "gg\u0001\u3000wp"));
		Assert.Equal('漢', (char)GameFonts.Missing(font, "ok \u3000漢字"));
		Assert.Equal('x', (char)GameFonts.Missing(null, "xy"));
		Assert.Equal(0u, GameFonts.Missing(null, ""));
	}
}
