/*
 * Exercises the static helpers of LocalModel one at a time: HUD text, runtime keys and backend
 * arguments, the Vulkan-first start with its fallback, the GPU offload log line, SHA-256 checks,
 * downloads through in-memory HTTP handlers, thread counts, the runtime manifest, cleanup of
 * leftovers, OpenSSL provisioning and disk-full detection. Each test gets a fresh temporary folder
 * from the temp field, and Dispose deletes it recursively. Because the folder starts empty, tests
 * can assert on exactly which files a call leaves behind. Hash yields the uppercase hex SHA-256
 * that downloads and verification are compared against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Strafchat.Tests;

public class LocalModelTests : IDisposable
{
	/// <summary>
	/// xUnit constructs the class anew for each test, so every test starts with its own empty
	/// folder.
	/// </summary>
	readonly string temp = Directory.CreateTempSubdirectory("localmodel-").FullName;

	public void Dispose() => Directory.Delete(temp, true);

	static string Hash(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

	/// <summary>
	/// Opening tag that HudText puts around problems; each expected red string closes it with
	/// &lt;/color&gt;.
	/// </summary>
	const string Red = "<color=#FF4949>";

	/// <summary>
	/// The rows trace the rules. A status other than Ready shows plain, except NoInternet, which is
	/// wrapped in red. Ready with 120 ms shows "120ms GPU" at 90% size. A timed-out request makes
	/// the latency red and drops the backend. A latency of -1 shows nothing. A warning shows red
	/// and, if a latency exists, is followed by two spaces and the latency without the backend.
	/// </summary>
	[Theory]
	[InlineData("Starting translator 37%", 50, "GPU", false, null, "Starting translator 37%")]
	[InlineData("Downloading voice model 5%", 50, "GPU", false, null, "Downloading voice model 5%")]
	[InlineData(LocalModel.NoInternet, 50, "GPU", false, null, Red + LocalModel.NoInternet + "</color>")]
	[InlineData(LocalModel.Ready, 120, "GPU", false, null, "<size=90%>120ms GPU</size>")]
	[InlineData(null, 120, null, true, null, "<size=90%>" + Red + "120ms</color></size>")]
	[InlineData(LocalModel.Ready, -1, "CPU", false, null, "")]
	[InlineData(LocalModel.Ready, 120, "CPU", false, "GPU failed", Red + "GPU failed</color>  <size=90%>120ms</size>")]
	[InlineData(LocalModel.Ready, -1, "CPU", false, "GPU failed", Red + "GPU failed</color>")]
	public void HudText_shows_progress_plain_problems_red_and_latency_with_backend(
		string status, int ms, string backend, bool timedOut, string warning, string expected) =>
		Assert.Equal(expected, LocalModel.HudText(status, ms, backend, timedOut, warning));

	/// <summary>
	/// The architecture enum name is lowercased and joined after a hyphen, so ubuntu with Arm64
	/// gives ubuntu-arm64.
	/// </summary>
	[Theory]
	[InlineData("ubuntu", Architecture.Arm64, "ubuntu-arm64")]
	[InlineData("win-cpu", Architecture.X64, "win-cpu-x64")]
	public void RuntimeKey_joins_platform_and_lowercased_architecture(string platform, Architecture arch, string key) =>
		Assert.Equal(key, LocalModel.RuntimeKey(platform, arch));

	/// <summary>
	/// A key containing vulkan gets Vulkan0 and macos-arm64 gets MTL0. ubuntu-x64 gets the explicit
	/// no-device setting with zero layers, freebsd-x64 gets no arguments, and cpuOnly forces the
	/// no-device setting even for GPU builds. Every non-empty result starts with a space, ready to
	/// append to a command line.
	/// </summary>
	[Theory]
	[InlineData("ubuntu-vulkan-x64", "ubuntu-x64", false, " --device Vulkan0 --gpu-layers auto")]
	[InlineData("macos-arm64", "macos-arm64", false, " --device MTL0 --gpu-layers auto")]
	[InlineData("freebsd-x64", "freebsd-x64", false, "")]
	[InlineData("ubuntu-x64", "ubuntu-x64", false, " --device none --gpu-layers 0")]
	[InlineData("ubuntu-vulkan-x64", "ubuntu-x64", true, " --device none --gpu-layers 0")]
	[InlineData("macos-arm64", "macos-arm64", true, " --device none --gpu-layers 0")]
	public void BackendArguments_pick_the_device(string runtime, string platform, bool cpuOnly, string expected) =>
		Assert.Equal(expected, LocalModel.BackendArguments(runtime, platform, cpuOnly));

	[Fact]
	public async Task TryVulkan_runs_the_Vulkan_build_and_falls_back_on_failure_only()
	{
		var ran = new List<string>();
		var fallbacks = new List<Exception>();
		// Records each runtime key it is asked to run, then succeeds or fails with the given
		// exception.
		Task Run(string runtime, Exception failure)
		{
			ran.Add(runtime);
			return failure == null ? Task.CompletedTask : Task.FromException(failure);
		}

		// The cpu part of the key is swapped for vulkan, so win-cpu-x64 runs win-vulkan-x64;
		// success records no fallback.
		await LocalModel.TryVulkan("win-cpu-x64", r => Run(r, null), fallbacks.Add, default);
		Assert.Equal(new[] { "win-vulkan-x64" }, ran);
		Assert.Empty(fallbacks);

		var broken = new IOException("no device");
		// An ordinary failure is handed to the fallback callback as the same exception object
		// instead of being thrown.
		await LocalModel.TryVulkan("ubuntu-x64", r => Run(r, broken), fallbacks.Add, default);
		Assert.Same(broken, Assert.Single(fallbacks));

		// Running out of memory and cancellation are thrown to the caller instead; the Single
		// check after them shows neither reached the fallback list.
		await Assert.ThrowsAsync<ShortOfMemoryException>(() => LocalModel.TryVulkan("ubuntu-x64",
			r => Run(r, new ShortOfMemoryException("full", false)), fallbacks.Add, default));
		using var cancelled = new CancellationTokenSource();
		cancelled.Cancel();
		await Assert.ThrowsAsync<OperationCanceledException>(() => LocalModel.TryVulkan("ubuntu-x64",
			r => Run(r, new OperationCanceledException(cancelled.Token)), fallbacks.Add, cancelled.Token));
		Assert.Single(fallbacks);

		ran.Clear();
		// macos-arm64 has no Vulkan variant, so nothing is run at all.
		await LocalModel.TryVulkan("macos-arm64", r => Run(r, null), fallbacks.Add, default);
		Assert.Empty(ran);
	}

	/// <summary>
	/// The match ignores case, spaces around the slash and a singular "layer". It returns the count
	/// before the slash, and gives null for a line without the pattern or a null line.
	/// </summary>
	[Theory]
	[InlineData("load_tensors: offloaded 85/85 layers to GPU", 85)]
	[InlineData("load_tensors: Offloaded 0 / 29 layer to gpu", 0)]
	[InlineData("load_tensors: CPU model buffer size", null)]
	[InlineData(null, null)]
	public void GpuLayers_reads_the_offload_line(string line, int? layers) =>
		Assert.Equal(layers, LocalModel.GpuLayers(line));

	[Fact]
	public void Verified_compares_the_files_SHA256()
	{
		var file = Path.Combine(temp, "model.gguf");
		File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
		// Hash gives uppercase hex and it is lowercased here, so the comparison ignores hex case;
		// different content or a missing file gives false rather than an exception.
		Assert.True(LocalModel.Verified(file, Hash(new byte[] { 1, 2, 3 }).ToLowerInvariant()));
		Assert.False(LocalModel.Verified(file, Hash(new byte[] { 1, 2, 4 })));
		Assert.False(LocalModel.Verified(Path.Combine(temp, "missing.gguf"), Hash(new byte[] { 1, 2, 3 })));
	}

	/// <summary>
	/// Answers every request with 200 and the same bytes; ByteArrayContent carries a
	/// Content-Length, so Download knows the total.
	/// </summary>
	sealed class Serve(byte[] data) : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
			Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data) });
	}

	[Fact]
	public async Task Download_writes_a_verified_file_and_reports_progress_to_100()
	{
		// Big enough for more than two progress reports, as asserted below.
		var data = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
		using var client = new HttpClient(new Serve(data));
		var file = Path.Combine(temp, "model.gguf");
		var progress = new List<int>();
		// The handler answers in memory, so the loopback address and port are never contacted. An
		// expected size of 0 leaves the total to the response's length.
		await LocalModel.Download(client, "http://127.0.0.1:1/model.gguf", file, Hash(data), default, 0, progress.Add);
		Assert.Equal(data, File.ReadAllBytes(file));
		Assert.Equal(100, progress[^1]);
		Assert.True(progress.Count > 2);
		// Progress never goes backwards, and only the final file remains, so no temporary part
		// file is left beside it.
		Assert.Equal(progress.OrderBy(p => p), progress);
		Assert.Equal(new[] { "model.gguf" }, Directory.GetFiles(temp).Select(Path.GetFileName));
	}

	[Fact]
	public async Task Download_rejects_a_wrong_hash_and_leaves_nothing()
	{
		using var client = new HttpClient(new Serve(new byte[] { 1, 2, 3 }));
		var file = Path.Combine(temp, "model.gguf");
		// A hash mismatch throws InvalidDataException, and the folder stays completely empty:
		// neither the target nor a partial file survives.
		await Assert.ThrowsAsync<InvalidDataException>(() =>
			LocalModel.Download(client, "http://127.0.0.1:1/model.gguf", file, Hash(new byte[] { 9 }), default));
		Assert.Empty(Directory.GetFileSystemEntries(temp));
	}

	// A body without a length header.
	sealed class Unsized(byte[] data) : HttpContent
	{
		protected override Task SerializeToStreamAsync(Stream stream, TransportContext context) => stream.WriteAsync(data, 0, data.Length);
		protected override Task<Stream> CreateContentReadStreamAsync() => Task.FromResult<Stream>(new MemoryStream(data));
		/// <summary>
		/// Returning false leaves ContentLength unset, so Download has to rely on its expected-size
		/// argument.
		/// </summary>
		protected override bool TryComputeLength(out long length) { length = 0; return false; }
	}

	/// <summary>
	/// Builds a fresh response per request from the given factory, so tests can serve error
	/// statuses or unsized bodies.
	/// </summary>
	sealed class Answer(Func<HttpResponseMessage> reply) : HttpMessageHandler
	{
		protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(reply());
	}

	[Fact]
	public async Task Download_without_a_length_uses_the_expected_size_else_reports_only_100()
	{
		var data = new byte[300_000];
		using var client = new HttpClient(new Answer(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new Unsized(data) }));
		var progress = new List<int>();
		// With no length header, the expected 300,000 bytes serves as the total and gives
		// intermediate percentages; with 0 there is no total, so the only report is 100 at the
		// end.
		await LocalModel.Download(client, "http://127.0.0.1:1/a", Path.Combine(temp, "a"), Hash(data), default, data.Length, progress.Add);
		Assert.True(progress.Count > 2);
		progress.Clear();
		await LocalModel.Download(client, "http://127.0.0.1:1/b", Path.Combine(temp, "b"), Hash(data), default, 0, progress.Add);
		Assert.Equal(new[] { 100 }, progress);
	}

	[Fact]
	public async Task Download_keeps_a_verified_file_replaces_a_broken_one_and_fails_on_an_HTTP_error()
	{
		var data = new byte[] { 1, 2, 3 };
		using var client = new HttpClient(new Serve(data));
		var file = Path.Combine(temp, "model.gguf");
		File.WriteAllBytes(file, data);
		var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		File.SetLastWriteTimeUtc(file, old);
		// A file that already matches the hash is kept untouched, which the unchanged write time
		// proves.
		await LocalModel.Download(client, "http://127.0.0.1:1/model.gguf", file, Hash(data), default);
		Assert.Equal(old, File.GetLastWriteTimeUtc(file));

		// A file with wrong content is downloaded again and replaced in place, leaving a single
		// entry.
		File.WriteAllBytes(file, new byte[] { 9 });
		await LocalModel.Download(client, "http://127.0.0.1:1/model.gguf", file, Hash(data), default);
		Assert.Equal(data, File.ReadAllBytes(file));
		Assert.Single(Directory.GetFileSystemEntries(temp));

		// A 404 surfaces as HttpRequestException and creates no file under the other name.
		using var failing = new HttpClient(new Answer(() => new HttpResponseMessage(HttpStatusCode.NotFound)));
		await Assert.ThrowsAsync<HttpRequestException>(() =>
			LocalModel.Download(failing, "http://127.0.0.1:1/other.gguf", Path.Combine(temp, "other.gguf"), Hash(data), default));
		Assert.Single(Directory.GetFileSystemEntries(temp));
	}

	/// <summary>
	/// A quarter of the processor count, clamped to 2..4: 4 cores give 1, raised to 2; 12 give 3;
	/// 64 give 16, capped at 4.
	/// </summary>
	[Theory]
	[InlineData(4, 2)]
	[InlineData(12, 3)]
	[InlineData(64, 4)]
	public void CpuThreads_takes_a_quarter_of_the_cores_between_2_and_4(int processors, int threads) =>
		Assert.Equal(threads, LocalModel.CpuThreads(processors));

	/// <summary>
	/// WriteManifest records the folder's files with their sizes. Intact is false without a
	/// manifest, after a listed file grows by one byte ("library" to "library!"), after one is
	/// deleted, and with an empty files.txt present.
	/// </summary>
	[Fact]
	public void Intact_checks_every_manifest_file_and_size()
	{
		Directory.CreateDirectory(Path.Combine(temp, "lib"));
		File.WriteAllText(Path.Combine(temp, "llama-server"), "server");
		File.WriteAllText(Path.Combine(temp, "lib", "libggml.so"), "library");
		Assert.False(LocalModel.Intact(temp));
		LocalModel.WriteManifest(temp);
		Assert.True(LocalModel.Intact(temp));

		File.WriteAllText(Path.Combine(temp, "lib", "libggml.so"), "library!");
		Assert.False(LocalModel.Intact(temp));
		File.Delete(Path.Combine(temp, "lib", "libggml.so"));
		Assert.False(LocalModel.Intact(temp));
		File.WriteAllText(Path.Combine(temp, "files.txt"), "");
		Assert.False(LocalModel.Intact(temp));
	}

	[Fact]
	public void RemoveLeftovers_deletes_part_files_and_stage_folders_only()
	{
		File.WriteAllText(Path.Combine(temp, "model.gguf.0a1b.part"), "x");
		Directory.CreateDirectory(Path.Combine(temp, "stage-0a1b", "bin"));
		File.WriteAllText(Path.Combine(temp, "model.gguf"), "x");
		File.WriteAllText(Path.Combine(temp, "stage-notes"), "x");
		Directory.CreateDirectory(Path.Combine(temp, "b12774-ubuntu-x64"));
		Directory.CreateDirectory(Path.Combine(temp, "old.part"));
		// Only files ending in .part and directories starting with stage- go. A directory named
		// old.part, a file named stage-notes, the model and the runtime folder stay, and a missing
		// folder is ignored without throwing.
		LocalModel.RemoveLeftovers(temp);
		Assert.Equal(new[] { "b12774-ubuntu-x64", "model.gguf", "old.part", "stage-notes" },
			Directory.GetFileSystemEntries(temp).Select(Path.GetFileName).Order());
		LocalModel.RemoveLeftovers(Path.Combine(temp, "missing"));
	}

	/// <summary>
	/// Writes both OpenSSL 3 libraries into a folder; the tag makes copies from different roots
	/// distinguishable by content.
	/// </summary>
	static void Libraries(string folder, string tag = "")
	{
		Directory.CreateDirectory(folder);
		File.WriteAllText(Path.Combine(folder, "libssl.so.3"), "ssl" + tag);
		File.WriteAllText(Path.Combine(folder, "libcrypto.so.3"), "crypto" + tag);
	}

	/// <summary>
	/// The third argument is the root under which system and host library folders are searched, so
	/// the test can fake both. An empty root gives a not-found message, and libssl alone still
	/// gives a message. With both system libraries present the result is null and nothing is
	/// copied. Host copies under /run/host are used only when the second argument is true, and then
	/// both are copied into the server folder.
	/// </summary>
	[Fact]
	public void ProvideOpenSsl_uses_the_system_copies_else_copies_the_host_ones_else_warns()
	{
		string server = Path.Combine(temp, "server"), system = Path.Combine(temp, "system"), flatpak = Path.Combine(temp, "flatpak");
		Directory.CreateDirectory(server);
		Assert.StartsWith("OpenSSL 3 (libssl.so.3) was not found.", LocalModel.ProvideOpenSsl(server, false, system));

		// One library of the two is not enough.
		Directory.CreateDirectory(system + "/usr/lib/x86_64-linux-gnu");
		File.WriteAllText(system + "/usr/lib/x86_64-linux-gnu/libssl.so.3", "ssl");
		Assert.NotNull(LocalModel.ProvideOpenSsl(server, false, system));
		Libraries(system + "/usr/lib/x86_64-linux-gnu");
		Assert.Null(LocalModel.ProvideOpenSsl(server, false, system));
		Assert.Empty(Directory.GetFiles(server));

		Libraries(flatpak + "/run/host/usr/lib/aarch64-linux-gnu", "-host");
		Assert.NotNull(LocalModel.ProvideOpenSsl(server, false, flatpak));
		Assert.Null(LocalModel.ProvideOpenSsl(server, true, flatpak));
		Assert.Equal("ssl-host", File.ReadAllText(Path.Combine(server, "libssl.so.3")));
		Assert.Equal("crypto-host", File.ReadAllText(Path.Combine(server, "libcrypto.so.3")));
	}

	/// <summary>
	/// Detection follows inner exceptions. It counts a ShortOfSpaceException, an IOException saying
	/// no space is left (also when wrapped in an HttpRequestException) and an IOException with the
	/// given HResult. The same message on a non-IO exception does not count.
	/// </summary>
	[Fact]
	public void DiskFull_recognizes_space_errors_through_inner_exceptions()
	{
		Assert.True(LocalModel.DiskFull(new ShortOfSpaceException("short")));
		Assert.True(LocalModel.DiskFull(new IOException("No space left on device")));
		Assert.True(LocalModel.DiskFull(new HttpRequestException("copy failed", new IOException("No space left on device"))));
		Assert.True(LocalModel.DiskFull(new IOException("write failed", unchecked((int)0x80070070))));
		Assert.False(LocalModel.DiskFull(new IOException("Connection reset")));
		Assert.False(LocalModel.DiskFull(new InvalidOperationException("No space left on device")));
	}
}
