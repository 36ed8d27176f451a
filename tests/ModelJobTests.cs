/*
 * Runs LocalModel and the plugin end to end against a real llama-server process and a loopback
 * HTTP server that streams known weights. Lay copies the built server binaries into the cache's
 * runtime folder and writes their manifest, so the engine finds an intact runtime and downloads
 * none. Choice builds a ModelChoice through its non-public constructor, pointing at the loopback
 * server with the weights' hash and length. Start writes a config and swaps that choice into
 * ModelChoice.Available[1] while World starts. End reads the pid file so the server can be killed
 * if quitting leaves it running. Sharing the Plugin collection keeps these tests from running in
 * parallel with other plugin tests.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Example;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using Xunit;

namespace Strafchat.Tests;

// The jobs that need the model: a loopback server of the test's own serves the weights, and the
// llama.cpp runtime folder holds the stand-in llama-server.
[Collection("Plugin")]
public class ModelJobTests : IDisposable
{
	/// <summary>
	/// 640 KiB is ten 64 KiB pieces; the length must stay a multiple of 65536, because the server
	/// loop always slices whole pieces.
	/// </summary>
	static readonly byte[] Weights = Enumerable.Range(0, 640 * 1024).Select(i => (byte)(i * 7919 >> 5)).ToArray();
	/// <summary>
	/// Runtime key for this machine under the ubuntu platform name, also used in the folder name
	/// Lay creates.
	/// </summary>
	static readonly string Runtime = LocalModel.RuntimeKey("ubuntu", RuntimeInformation.OSArchitecture);
	/// <summary>
	/// Lazy, so the loopback server starts once, on first use, and every test shares its address;
	/// the first non-public constructor receives the Weights' hash and length.
	/// </summary>
	static readonly Lazy<ModelChoice> Choice = new(() => (ModelChoice)typeof(ModelChoice)
		.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0]
		.Invoke(new object[] { "test", "Test model", "Test", "test-model.gguf", Serve(), Convert.ToHexString(SHA256.HashData(Weights)),
			(long)Weights.Length, true, false, null, null, null, 0L, "gemma" }));
	readonly string temp = Directory.CreateTempSubdirectory("modeljob-").FullName;

	public void Dispose() => Directory.Delete(temp, true);

	// Sends the weights in 64 KiB pieces a little apart, so the download's progress can be seen
	static string Serve()
	{
		// Binding to port 0 and stopping gives a free port number, which HttpListener needs
		// spelled out in its prefix.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var listener = new HttpListener();
		listener.Prefixes.Add($"http://127.0.0.1:{port}/");
		listener.Start();
		// The accept loop lives for the whole test run and serves each request on its own task, so
		// concurrent downloads do not queue behind each other.
		Task.Run(async () =>
		{
			while (true)
			{
				HttpListenerContext context = await listener.GetContextAsync();
				_ = Task.Run(async () =>
				{
					using HttpListenerResponse response = context.Response;
					// Any other path gets 404; disposing the response at the end of the using
					// block sends it.
					if (context.Request.Url.AbsolutePath != "/test-model.gguf") { response.StatusCode = 404; return; }
					// The length lets Download compute percentages; ten pieces with 25 ms pauses
					// spread the transfer over about a quarter second, long enough to sample
					// intermediate statuses.
					response.ContentLength64 = Weights.Length;
					for (int at = 0; at < Weights.Length; at += 65536)
					{
						await response.OutputStream.WriteAsync(Weights.AsMemory(at, 65536));
						await Task.Delay(25);
					}
				});
			}
		});
		return $"http://127.0.0.1:{port}/";
	}

	// The runtime folder as an install leaves it: the stand-in's build output and the manifest
	static string Lay(string cache, bool withModel)
	{
		// BaseDirectory ends with a separator; trimming it lets GetFileName and GetDirectoryName
		// yield the last two output folder names, reused to find the matching build output of the
		// server project.
		string bin = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
		string standIn = Path.Combine(bin, "..", "..", "..", "..", "stubs", "llama-server", "bin",
			Path.GetFileName(Path.GetDirectoryName(bin)), Path.GetFileName(bin));
		// The folder name the engine looks for: the fixed prefix followed by the runtime key.
		string folder = Path.Combine(cache, "b12774-" + Runtime);
		Directory.CreateDirectory(folder);
		foreach (string file in Directory.GetFiles(standIn)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
		// Writing the manifest after copying makes Intact true, so the engine uses the folder as
		// laid.
		LocalModel.WriteManifest(folder);
		if (withModel) File.WriteAllBytes(Path.Combine(cache, Choice.Value.FileName), Weights);
		return folder;
	}

	/// <summary>
	/// The pid file holds space-separated values: the server's process id first, then, as asserted
	/// below, this process's id.
	/// </summary>
	static Process Server(string cache) =>
		Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(cache, "llama-server.pid")).Split(' ')[0]));

	static void Stop(Process server)
	{
		if (server != null && !server.HasExited) server.Kill();
	}

	[Fact]
	public async Task The_engine_downloads_a_missing_model_verifies_it_and_serves_it_until_disposed()
	{
		string runtime = Lay(temp, false);
		var log = new ConcurrentQueue<string>();
		var seen = new System.Collections.Generic.HashSet<string>();
		var model = new LocalModel(temp, Runtime, log.Enqueue, Choice.Value, cpuOnly: true);
		Process server = null;
		try
		{
			var clock = Stopwatch.StartNew();
			// Polls every 2 ms for up to 20 s, collecting each status, so a download percentage
			// between 1 and 99 can be found afterwards.
			while (model.Endpoint == null && clock.Elapsed.TotalSeconds < 20)
			{
				seen.Add(model.Status);
				await Task.Delay(2);
			}
			Assert.Equal(LocalModel.Ready, model.Status);
			Assert.Contains(seen, status => Regex.IsMatch(status, @"^Downloading translation model [1-9][0-9]?%$"));
			Assert.True(model.Installed);
			Assert.Equal(Weights, File.ReadAllBytes(Path.Combine(temp, "test-model.gguf")));
			Assert.Empty(Directory.GetFiles(temp, "*.part"));
			// The intact runtime is used as laid, not reinstalled
			Assert.True(LocalModel.Intact(runtime));
			Assert.DoesNotContain(log, line => line.Contains("Reinstalling") || line.Contains("Downloading llama.cpp"));
			Assert.Equal("CPU", model.Backend);
			Assert.Equal("/v1/chat/completions", model.Endpoint.AbsolutePath);

			string[] pids = File.ReadAllText(Path.Combine(temp, "llama-server.pid")).Split(' ');
			Assert.Equal(Environment.ProcessId.ToString(), pids[1]);
			server = Server(temp);
			Assert.Contains("llama", server.ProcessName);
			using var http = new HttpClient();
			// The server expects the engine's key as a bearer token; a successful models request
			// shows it is serving.
			http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", model.Key);
			Assert.True((await http.GetAsync(new Uri(model.Endpoint, "/v1/models"))).IsSuccessStatusCode);

			// Disposing kills the server, completes Stopped and removes the pid file; the finally
			// block disposes again and kills the server if an assertion failed first.
			model.Dispose();
			Assert.True(server.WaitForExit(5000));
			await model.Stopped.WaitAsync(TimeSpan.FromSeconds(5));
			Assert.False(File.Exists(Path.Combine(temp, "llama-server.pid")));
		}
		finally
		{
			model.Dispose();
			Stop(server);
		}
	}

	// A world whose engine starts, in Awake, on the test model with its files laid in the cache
	World Start(string settings, bool engine = true)
	{
		string config = Path.Combine(temp, "BepInEx", "config");
		Directory.CreateDirectory(config);
		File.WriteAllText(Path.Combine(config, Plugin.Id + ".cfg"), "[Engine]\nModel = Test model\nProcess on = CPU\n" + settings);
		if (!engine) return new World(temp, "Me", "Friday lobby");
		// Plugin's list of cache files keeps the slots as they were before the test's choice
		RuntimeHelpers.RunClassConstructor(typeof(Plugin).TypeHandle);
		Lay(Path.Combine(temp, "persistent", "STRAFCHAT"), true);
		ModelChoice slot = ModelChoice.Available[1];
		ModelChoice.Available[1] = Choice.Value;
		// Awake has taken the choice by the time the slot is put back
		try { return new World(temp, "Me", "Friday lobby"); }
		finally { ModelChoice.Available[1] = slot; }
	}

	static LocalModel Engine(World world) =>
		(LocalModel)typeof(Plugin).GetField("modelRuntime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Plugin);

	// Frames at about the game's pace, so deadlines in game time keep up with the model
	static bool Until(World world, Func<bool> done)
	{
		var clock = Stopwatch.StartNew();
		while (!done())
		{
			if (clock.Elapsed.TotalSeconds > 20) return false;
			world.Frame();
			Thread.Sleep(16);
		}
		return true;
	}

	void End(World world)
	{
		Process server = null;
		// A missing pid file (IOException) or a process that no longer exists (ArgumentException)
		// is ignored, since the server may never have started or may already be gone.
		try { server = Server(Path.Combine(temp, "persistent", "STRAFCHAT")); } catch (Exception e) when (e is IOException or ArgumentException) { }
		// Quitting first lets the engine stop the server itself; Stop kills it only if it still
		// runs.
		world?.Quit();
		Stop(server);
	}

	[Fact]
	public void An_outgoing_message_is_sent_with_its_Spanish_translation_block()
	{
		World world = null;
		try
		{
			world = Start("[Chat]\nSend timeout (ms) = 5000\n[Languages]\nTranslate my messages into = Spanish\n");
			Assert.True(Until(world, () => Engine(world).Endpoint != null));
			world.Type("my brother bought a new car yesterday");
			Assert.True(Until(world, () => world.Rows().Length > 0));
			// The row keeps the original text, and ChatText.Original extracts it along with a
			// single tag, es, for the appended Spanish block.
			string row = Assert.Single(world.Rows());
			Assert.Equal("my brother bought a new car yesterday", ChatText.Original(row, out var tags));
			Assert.Equal("es", Assert.Single(tags));
			Assert.Contains("Mi hermano compró un coche nuevo ayer", row);
		}
		finally { End(world); }
	}

	[Fact]
	public void An_incoming_Spanish_row_gets_the_models_English_translation_tagged_es()
	{
		World world = null;
		try
		{
			// A Latin-script guess is never certain: the tag comes from the language Ana shares
			world = Start("[Languages]\nShare my language = true\n");
			Assert.True(Until(world, () => Engine(world).Endpoint != null));
			world.Join("Ana", "es");
			world.Say("Ana", "mi hermano compró un coche nuevo ayer");
			Assert.True(Until(world, () => world.Rows().Any(row => row.Contains("yesterday"))));
			string shown = Assert.Single(world.Rows());
			Assert.Equal("mi hermano compró un coche nuevo ayer", ChatText.Original(shown, out var tags));
			// The tag is the reader's language, en, while the source language appears inside the
			// block as [es].
			Assert.Equal("en", Assert.Single(tags));
			Assert.Contains("[es] My brother bought a new car yesterday", shown);
		}
		finally { End(world); }
	}

	// Stands in for the model server: a transcript in Spanish for audio, its English for text
	sealed class Model : HttpMessageHandler
	{
		/// <summary>
		/// Counts audio requests; Interlocked is used because requests may arrive on other threads.
		/// </summary>
		internal int Heard;

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
		{
			// A body mentioning input_audio is treated as speech and answered with the transcript
			// and, on a second line, its language code; any other body gets the English text.
			bool audio = (await request.Content.ReadAsStringAsync(token)).Contains("input_audio");
			if (audio) Interlocked.Increment(ref Heard);
			string reply = audio ? "mi hermano compró un coche nuevo ayer\nes" : "My brother bought a new car yesterday";
			// Shaped like a chat-completions response with one choice that finished normally.
			return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(
				new { choices = new[] { new { message = new { content = reply }, finish_reason = "stop" } } })) };
		}
	}

	sealed class Driver : MonoBehaviour
	{
		/// <summary>
		/// Called once per frame from Unity's Update, driving the captions' own update.
		/// </summary>
		internal Action Tick;
		void Update() => Tick();
	}

	[Fact]
	public void A_voice_clip_becomes_a_caption_with_its_translation_under_the_speakers_row()
	{
		World world = null;
		var model = new Model();
		// Every request goes to the Model handler, so the given address is never contacted.
		using var translator = new Translator(() => new Uri("http://127.0.0.1:9/v1/chat/completions"), Choice.Value, "key",
			_ => { }, transport: model);
		VoiceCaptions captions = null;
		try
		{
			// The plugin is disabled and no engine starts, so only these captions and this
			// translator handle the clip.
			world = Start("[General]\nEnabled = false\n", false);
			world.Join("Ana");
			captions = VoiceCaptions.Listening = new VoiceCaptions(true, false, new LanguageHistory(), _ => { }, _ => { });
			new GameObject("Captions").AddComponent<Driver>().Tick = () => captions.Update(translator, "en");
			// 1.5 s of a loud tone, then a second of silence that ends the clip
			byte[] pcm = new byte[2 * 16000 * 5 / 2];
			for (int i = 0; i < 24000; i++) BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(8000 * Math.Sin(i * 0.1)));
			world.Voice("Ana", pcm);
			TextMeshProUGUI caption = null;
			Assert.True(Until(world, () => (caption = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
				.FirstOrDefault(text => text.name == "Caption" && text.text.Contains("yesterday"))) != null));
			// A single audio request shows the clip was sent once, as a whole.
			Assert.Equal(1, model.Heard);
			// The caption sits under the speaker's row, whose first text component holds the
			// speaker's name.
			Assert.Equal("Ana", caption.transform.parent.GetComponentInChildren<TextMeshProUGUI>().text);
			Assert.Contains("[es]", caption.text);
			Assert.Matches("mi hermano compró un coche nuevo ayer.*\n.*My brother bought a new car yesterday", caption.text);
		}
		finally
		{
			VoiceCaptions.Listening = null;
			captions?.Dispose();
			End(world);
		}
	}
}
