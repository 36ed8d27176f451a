/*
 * Drives the whole plugin inside a simulated game World while no model is reachable, checking
 * chat, HUD, config and menu behavior frame by frame. Start writes the given config lines into the
 * plugin's .cfg before World starts, and Dispose quits the world and deletes the temp folder.
 * Until runs frames with short sleeps for up to 15 s so background threads can progress, and
 * WaitForOffline waits until the HUD shows NoInternet. Entry looks up a live config entry by key,
 * and Shared reads this player's published language from lobby member data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using HeathenEngineering.DEMO;
using ModMenu.Behaviours.OptionList.Dummies;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Strafchat.Tests;

[Collection("Plugin")]
public class PluginJobTests : IDisposable
{
	readonly string temp = Directory.CreateTempSubdirectory("pluginjobs-").FullName;
	/// <summary>
	/// Kept in a field so Dispose can quit it even when an assertion fails mid-test.
	/// </summary>
	World world;

	public void Dispose()
	{
		world?.Quit();
		Directory.Delete(temp, true);
	}

	/// <summary>Starts the game with the given lines already in the plugin's config file.</summary>
	World Start(params string[] config)
	{
		string folder = Path.Combine(temp, "BepInEx", "config");
		Directory.CreateDirectory(folder);
		File.WriteAllLines(Path.Combine(folder, Plugin.Id + ".cfg"), config);
		return world = new World(temp, "Ann", "Friday lobby");
	}

	/// <summary>
	/// Single throws if the key is absent or appears in two sections, so the keys used here must be
	/// unique.
	/// </summary>
	ConfigEntryBase Entry(string key) => world.Plugin.Config.Entries.Single(e => e.Definition.Key == key);

	string Shared() => SteamMatchmaking.GetLobbyMemberData(world.Lobby, SteamUser.GetSteamID(), "strafchat.lang");

	/// <summary>Runs frames, with wall time passing for the engine's and the deletion's threads, until done.</summary>
	void Until(Func<bool> done)
	{
		// Stops silently after 15 s; callers check the outcome themselves.
		for (var clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < 15; Thread.Sleep(5)) world.Frame();
	}

	void WaitForOffline()
	{
		Until(() => world.Hud?.Contains(LocalModel.NoInternet) == true);
		Assert.Contains(LocalModel.NoInternet, world.Hud);
	}

	[Fact]
	public void Typed_message_goes_out_untranslated_while_the_model_is_down_and_commands_pass_untouched()
	{
		// With the model offline, typed text goes out as typed, slash commands are never
		// translated, and the input box is cleared after each send.
		Start("[Languages]", "Translate my messages into = French");
		WaitForOffline();
		Assert.Contains("en→fr", world.Hud);
		world.Type("see you at the next round");
		world.Type("/kick Bob");
		world.Run(0.2f);
		Assert.Equal(["see you at the next round", "/kick Bob"], world.Rows());
		Assert.Equal("", world.ChatInput.text);
	}

	[Fact]
	public void Incoming_phrase_gets_phrasebook_translation_and_others_translations_hide_when_set()
	{
		Start();
		world.Join("Marie");
		world.Say("Marie", "merci beaucoup");
		world.Run(0.5f);
		// The phrase is found in the phrasebook, so a translation appears without a model; the row
		// starts with the original, two spaces and a link tag.
		Assert.StartsWith("merci beaucoup  <link=\"sc-en\">", world.Rows()[0]);
		Assert.Contains("[fr] thank you", world.Rows()[0]);
		// A message that already carries a translation block from its sender is shown unchanged;
		// once hiding is on, only the original text remains.
		string wire = ChatText.Append("see you tomorrow", "fr", "à demain", 500);
		world.Say("Marie", wire);
		world.Run(0.5f);
		Assert.Equal(wire, world.Rows()[1]);
		world.Set("Chat", "Hide translations sent by others", "true");
		world.Run(1.5f);
		world.Say("Marie", wire);
		world.Run(0.5f);
		Assert.Equal("see you tomorrow", world.Rows()[2]);
	}

	[Fact]
	public void Shared_language_is_published_and_withdrawn_and_a_mention_routes_to_that_players_language()
	{
		Start("[Languages]", "Share my language = true");
		world.Join("Hans", "de");
		world.Join("Marie", "fr");
		world.Run(1.5f);
		// Sharing publishes en under strafchat.lang; naming a player in the draft makes the HUD's
		// auto target that player's language, fr or de.
		Assert.Equal("en", Shared());
		world.ChatInput.text = "Marie, ready?";
		world.Run(0.5f);
		Assert.Contains("en→auto(fr)", world.Hud);
		world.ChatInput.text = "Hans, ready?";
		world.Run(0.5f);
		Assert.Contains("en→auto(de)", world.Hud);
		world.Set("Languages", "Share my language", "false");
		world.Run(2f);
		// Withdrawing writes an empty value instead of leaving the old one.
		Assert.Equal("", Shared());
	}

	[Fact]
	public void Hud_shows_source_target_and_the_engine_status()
	{
		Start();
		WaitForOffline();
		// The exact HUD: the red status, two spaces, then source→target with auto resolved to en.
		Assert.Equal("<color=#FF4949>" + LocalModel.NoInternet + "</color>  en→auto(en)", world.Hud);
	}

	[Fact]
	public void Picker_sets_the_target_and_keeps_its_keys_from_chat_pause_menu_and_match_chat()
	{
		Start();
		world.Run(0.2f);
		world.ChatInput.text = "draft";
		// F3 opens the picker, and Down then Return picks Afrikaans without sending the draft or
		// opening match chat. Escape closes it again without pausing the game.
		world.Press(KeyCode.F3);
		Assert.NotNull(GameObject.Find("STRAFCHAT language picker"));
		world.Press(KeyCode.DownArrow);
		world.Press(KeyCode.Return);
		Assert.Null(GameObject.Find("STRAFCHAT language picker"));
		Assert.Equal("Afrikaans", Entry("Translate my messages into").BoxedValue);
		Assert.Equal("draft", world.ChatInput.text);
		Assert.Empty(world.Rows());
		MatchChat match = UnityEngine.Object.FindObjectsOfType<MatchChat>().Single();
		Assert.False(match.open);
		world.Press(KeyCode.F3);
		world.Press(KeyCode.Escape);
		Assert.Null(GameObject.Find("STRAFCHAT language picker"));
		Assert.False(world.Pause.paused);
		world.Run(0.2f);
		Assert.Contains("en→af", world.Hud);
	}

	[Fact]
	public void Outside_edit_of_the_config_file_is_applied()
	{
		Start();
		world.Join("Marie");
		world.Set("Chat", "Translation color", "Lime");
		world.Run(1.5f);
		world.Say("Marie", "merci beaucoup");
		world.Run(0.5f);
		// The Lime setting becomes the #E4FF88 color tag around the italic translation; disabling
		// the plugin removes the HUD entirely.
		Assert.Contains("<color=#E4FF88><i>[fr] thank you", world.Rows()[0]);
		world.Set("General", "Enabled", "false");
		world.Run(1.5f);
		Assert.Null(world.Hud);
	}

	[Fact]
	public void Model_change_narrows_both_language_pickers_in_the_open_menu()
	{
		Start();
		world.Pause.Menu();
		world.Frame();
		DropdownDummy[] pickers = UnityEngine.Object.FindObjectsOfType<DropdownDummy>()
			.Where(picker => picker.Entry.Definition.Section == "Languages" && picker.Entry.Definition.Key != "Language picker key").ToArray();
		Assert.Equal(2, pickers.Length);
		ModelChoice tencent = ModelChoice.Find("Tencent Hy-MT2-1.8B");
		// Expected options are Auto followed by the labels of the languages that model supports;
		// before the change, each picker lists more.
		string[] narrowed = new[] { "Auto" }.Concat(Languages.ForModel(tencent.LanguageSet).Select(Languages.Label)).ToArray();
		Assert.All(pickers, picker => Assert.True(picker.Options.Length > narrowed.Length));
		world.Set("Engine", "Model", tencent.Name);
		world.Run(1.5f);
		Assert.All(pickers, picker => Assert.Equal(narrowed, picker.Options));
	}

	[Fact]
	public void Downloaded_model_is_listed_with_its_size_and_deleted_on_the_second_click()
	{
		ModelChoice model = ModelChoice.Available[2];
		string file = Path.Combine(temp, "persistent", "STRAFCHAT", model.FileName);
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		// 2500 bytes are expected to appear as 2.5 KB on the model's row.
		File.WriteAllBytes(file, new byte[2500]);
		Start();
		world.Pause.Menu();
		world.Frame();
		ButtonDummy Row() => world.Menu.Rows.First(row => row.name == model.Name).GetComponent<ButtonDummy>();
		Assert.Equal("Delete (2.5 KB)", Row().ButtonText);
		// The first click only asks for confirmation and keeps the file; the deletion runs on
		// another thread, so frames run until the row reads 0 B.
		Row().button.onClick.Invoke();
		world.Frame();
		Assert.Equal("Confirm delete?", Row().ButtonText);
		Assert.True(File.Exists(file));
		Row().button.onClick.Invoke();
		Until(() => Row().ButtonText == "0 B");
		Assert.Equal("0 B", Row().ButtonText);
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void Selected_model_whose_file_is_gone_falls_back_to_the_default_with_a_notice()
	{
		ModelChoice model = ModelChoice.Available[2];
		Directory.CreateDirectory(Path.Combine(temp, "persistent"));
		// The mark LocalModel reads as "installed before", so a missing file counts as removed.
		File.WriteAllText(Path.Combine(temp, "persistent", "PlayerPrefs.txt"), "STRAFCHAT.installed." + model.Id + "\t1\n");
		Start("[Engine]", "Model = " + model.Name);
		Assert.Equal(model.Name, Entry("Model").BoxedValue);
		// The engine notices the missing file and switches the Model entry to Available[0],
		// recording the notice read below by reflection.
		Until(() => (string)Entry("Model").BoxedValue != model.Name);
		Assert.Equal(ModelChoice.Available[0].Name, Entry("Model").BoxedValue);
		// The HUD shows the notice only once no engine problem shows, which never happens offline.
		string notice = (string)typeof(Plugin).GetField("notice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Plugin);
		Assert.Equal("Model file deleted, switched to " + ModelChoice.Available[0].Name, notice);
	}

	[Fact]
	public void Clean_shutdown_removes_patches_withdraws_member_data_and_clears_Self()
	{
		Start("[Languages]", "Share my language = true");
		world.Run(1.5f);
		// OnSendChatMessage is one of the patched methods, so its patch owners show whether the
		// plugin's patches are in place.
		var send = AccessTools.Method(typeof(LobbyChatUILogic), "OnSendChatMessage");
		Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(send).Owners);
		Assert.Equal("en", Shared());
		world.Quit();
		// Harmony returns null patch info once a method has no patches left, hence the empty
		// fallback.
		Assert.DoesNotContain(Plugin.Id, Harmony.GetPatchInfo(send)?.Owners ?? []);
		Assert.Equal("", Shared());
		Assert.Null(Plugin.Self);
	}
}
