/*
 * Keeps a local llama.cpp server running for the chosen model. The constructor starts a background
 * supervisor loop. That loop checks the GGUF weights by SHA-256, plus a voice projector when voice
 * is on, and downloads them if needed. It then installs a pinned runtime archive into the cache,
 * starts the server on a free loopback port and polls it until it answers. Status, Warning,
 * Backend and Endpoint are volatile fields the loop writes and other threads read for the HUD and
 * for sending requests. Low memory retries after 15 s and other failures after 60 s, while a
 * failed Vulkan or Metal start falls back to the CPU. Dispose cancels the loop and kills the
 * server, and Stopped completes when the loop returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Strafchat;

// Downloads GGUF model files and serves a local OpenAI-compatible model.
internal sealed class LocalModel:IDisposable {
	/// <summary>
	/// Pinned release tag, used in the archive name, the download URL and the install folder name,
	/// so a different tag installs into a separate folder.
	/// </summary>
	private const string Release = "b12774";
	internal readonly ModelChoice Choice;
	private readonly string cache;
	private readonly string platform;
	private readonly Action<string> log;
	/// <summary>
	/// Written into each installed runtime folder by WriteManifest and read back by Intact.
	/// </summary>
	private const string Manifest = "files.txt";
	// Keeps other local processes from using the loopback model server
	internal readonly string Key = Guid.NewGuid().ToString("N");
	// Chat completions address of the loopback server, set while it serves requests
	internal volatile Uri Endpoint;
	/// <summary>
	/// Starts at Starting, one of the three statuses Shown turns into a percentage.
	/// </summary>
	internal volatile string Status = Starting;
	private readonly CancellationTokenSource stop = new();
	/// <summary>
	/// Supervise waits for this task, or for Dispose, before it touches the cache. It defaults to a
	/// completed task.
	/// </summary>
	private readonly Task previous;
	/// <summary>
	/// Whether a missing model file may be fetched. It is false only for a model installed before
	/// that is not the first Available choice, so deleting such a file sets Removed instead of
	/// downloading it again.
	/// </summary>
	private bool mayDownload;

	// llama.cpp log lines that point at a problem are kept for the next warning
	private static readonly string[] ServerProblems = ["error", "fail", "out of memory"];
	/// <summary>
	/// Holds at most six lines. NoteServerLine fills it and ServerErrors drains it, both under a
	/// lock, because output and error events arrive on other threads.
	/// </summary>
	private readonly Queue<string> serverErrors = new();

	internal const string Ready = "Local model ready";
	private const string Downloading = "Downloading translation model ",
		DownloadingVoice = "Downloading voice model ";
	private const string Loading = "Loading translator", Starting = "Starting translator",
		SettingUp = "Preparing translator", GpuFailed = "GPU failed, using CPU (slower)";
	internal const string NoInternet = "Download failed: check internet";
	internal const string NoDisk = "Disk full: free space or pick a smaller Model";
	internal const string NoStart = "Translator won't start: pick a smaller Model";
	internal const string NoOpenSsl = "Translator needs OpenSSL 3: install libssl3";
	internal const string Restarting = "Translator stopped, restarting";
	internal const string NoMemory = "Not enough memory: pick a smaller Model";
	internal const string NoMemoryVoice = "Not enough memory: turn off Voice captions";
	internal const string NoMemorySmallest = "Not enough memory: close other apps";
	internal const string NotDownloaded = "Model not downloaded: turn on Autodownload models";
	internal const string VoiceNotDownloaded = "Voice model not downloaded: turn on Autodownload models";

	internal volatile string Warning;
	private volatile bool openSslMissing;
	/// <summary>
	/// Hashing fills the bar up to 90, launching the server sets 95, and Ready replaces the bar.
	/// </summary>
	private const int CheckedPercent = 90, LoadingPercent = 95;
	/// <summary>
	/// Written by CountHashed during hashing and by RunServer, read by Shown from other threads.
	/// </summary>
	private volatile int startPercent;

	// Verification fills the bar to 90% by bytes checked, loading fills the rest
	internal string Shown {
		get {
			string status = Status;
			// Example: Loading with startPercent 95 reads "Starting translator 95%". Download
			// statuses already carry their own percent and pass through unchanged.
			return status==Starting||status==SettingUp||status==Loading? Starting+" "+startPercent+"%":status;
		}
	}

	// Red hud text: the status while it reports a problem, otherwise latency plus a backend tag,
	// the two joined when a warning and a ready model coexist, as when GPU acceleration failed
	internal static string HudText(string status, int ms, string backend, bool timedOut = false, string warning = null) {
		// A null or Ready status falls through to the latency text. Progress statuses stay
		// uncoloured and every other status is shown in red.
		if (status!=null&&status!=Ready) {
			return Progress(status)?status:Red(status);
		}
		// Example: ms 120 with backend "GPU" and no warning gives "<size=90%>120ms GPU</size>".
		// With timedOut only the number turns red. A negative ms gives an empty part, and the
		// backend tag is dropped whenever a warning is shown.
		string part = ms<0?"":"<size=90%>"+(timedOut?"<color=#FF4949>"+ms+"ms</color>":ms+"ms")+(backend!=null&&warning==null?" "+backend:"")+"</size>";
		// Example: warning GpuFailed with ms 300 gives the red warning, two spaces, then the sized
		// "300ms".
		return warning==null?part:Red(warning)+(part.Length>0?"  "+part:"");
	}

	private static string Red(string text)=>"<color=#FF4949>"+text+"</color>";

	// Progress counters read "Starting translator 37%" and "Downloading translation model 37%", so prefix matching suffices
	private static bool Progress(string status)=>status.StartsWith(Starting,StringComparison.Ordinal)||status.StartsWith(Downloading,StringComparison.Ordinal)||status.StartsWith(DownloadingVoice,StringComparison.Ordinal);
	internal volatile string Backend;
	/// <summary>
	/// The user's CPU-only choice, fixed for this instance. Supervise copies it into a local
	/// cpuOnly that a Metal failure can later set.
	/// </summary>
	private readonly bool cpuPicked;
	private readonly Action<string> warn;

	// Reads the layer count from llama.cpp's "offloaded 85/85 layers to GPU" line
	internal static int? GpuLayers(string line)=> OffloadedLayers.Match(line??"") is { Success: true } match
		&&int.TryParse(match.Groups[1].Value,out int layers)?layers:null;

	private readonly bool autoDownload;
	/// <summary>
	/// The current server process, set after a successful Start and cleared in RunServer's finally.
	/// Dispose takes it with Interlocked.Exchange to kill it.
	/// </summary>
	private Process running;

	/// <summary>
	/// Stores the options and immediately starts Supervise on the thread pool. Choice defaults to
	/// the first Available model, voice is on only when requested and supported, and warn falls
	/// back to report. Example: installedBefore with Available[1] gives mayDownload false.
	/// </summary>
	internal LocalModel(
		string folder,
		string platformKey,
		Action<string> report,
		ModelChoice choice=null,
		bool cpuOnly=false,
		Action<string> warning=null,
		bool installedBefore=false,
		bool hear=false,
		Task previous=null,
		bool autoDownload=true
	) {
		this.autoDownload=autoDownload;
		this.previous=previous??Task.CompletedTask;
		Choice=choice??ModelChoice.Available[0];
		VoiceEnabled=hear&&Choice.SupportsVoice;
		cpuPicked=cpuOnly;
		mayDownload=!installedBefore||Choice==ModelChoice.Available[0];
		cache=folder;
		platform=platformKey;
		log=report;
		warn=warning??report;
		Stopped=Task.Run(Supervise);
	}
	// Completes when the supervisor stops
	internal Task Stopped { get; }

	/// <summary>
	/// Set once the files are verified or downloaded. Removed marks a previously installed model
	/// whose file vanished, and VoiceMissing marks a projector absent while downloads are off.
	/// </summary>
	internal volatile bool Installed;
	internal volatile bool Removed;
	internal volatile bool VoiceEnabled;
	internal volatile bool VoiceMissing;

	/// <summary>
	/// Called for every stdout and stderr line. A case-insensitive match on any problem word keeps
	/// the trimmed line, dropping the oldest once six are held.
	/// </summary>
	private void NoteServerLine(string line) {
		if (line!=null&&ServerProblems.Any(word=>line.Contains(word,StringComparison.OrdinalIgnoreCase))) {
			lock (serverErrors) {
				if (serverErrors.Count==6) {
					serverErrors.Dequeue();
				}
				serverErrors.Enqueue(line.Trim());
			}
		}
	}

	// Appended to the retry warning and cleared, so an unrelated failure later doesn't repeat them
	private string ServerErrors() {
		lock (serverErrors) {
			// Example: two noted lines give " llama.cpp: first | second". The leading space lets
			// it follow a finished sentence.
			string text = serverErrors.Count==0?"":" llama.cpp: "+string.Join(" | ",serverErrors);
			serverErrors.Clear();
			return text;
		}
	}

	// SHA-256 of each pinned llama.cpp release archive
	internal static string RuntimeHash(string platform)=>platform switch {
		"macos-arm64"=>"70311c4751ed3221e63f47769327dd088d7400f76dcfb81c66ec843db165814d",
		"macos-x64"=>"0368e3dbdae70065a928c130aa235efc84090bb7817c3267998f00df4e6ed862",
		"ubuntu-arm64"=>"068e15b27cfaf2733855c313baad26fbce84952cbb770500e806073c41aa4214",
		"ubuntu-x64"=>"ab5837cca2317cfb7ecb5f85b550934e7355cd9df74cdde6e106581457034dbb",
		"win-cpu-arm64"=>"0ba8524390eee562ce196a5a901ea26cc4af1ea539b932fef0e91f4a5f7c8b3c",
		"win-cpu-x64"=>"44b70b20f3374eec3d16a002beceefef33cc3565678caeb3eea5f6cacba61836",
		"win-vulkan-x64"=>"d29a16265d26ef7598209caaf1a544cbfa6abe2858c24b0ce4ae6bff87a76f22",
		"win-vulkan-arm64"=>"f361ee4fe49562933b2b795519bc39174eebcb2b4cf61f4ad0cc5fb42abe9e53",
		"ubuntu-vulkan-x64"=>"75b7044df1232bd5bc78ffc753f14a5a44d9f3b5c67228b6103705c57084d02d",
		"ubuntu-vulkan-arm64"=>"e5023727501802ee7692396cf2a018790bb2f0acf989d8c8964bb44ea2b25c7b",
		_ => throw new PlatformNotSupportedException(platform),
	};

	// The Vulkan build tried before a CPU runtime, or null where there is none
	internal static string VulkanRuntime(string cpuRuntime)=>cpuRuntime switch {
		"win-cpu-x64"=>"win-vulkan-x64","win-cpu-arm64"=>"win-vulkan-arm64",
		"ubuntu-x64"=>"ubuntu-vulkan-x64","ubuntu-arm64"=>"ubuntu-vulkan-arm64", _=>null,
	};

	/// <summary>
	/// Example: "ubuntu" with Arm64 gives "ubuntu-arm64", one of the keys RuntimeHash accepts.
	/// Unknown keys make RuntimeHash throw.
	/// </summary>
	internal static string RuntimeKey(string platform, Architecture osArchitecture)=>platform+"-"+osArchitecture.ToString().ToLowerInvariant();

	// A quarter of the cores, kept between 2 and 4
	internal static int CpuThreads(int processors)=>Math.Clamp(processors/4, 2, 4);

	// Vulkan and Metal offload all layers they can, the CPU runtimes keep every layer on the CPU
	internal static string BackendArguments(string runtime, string platform, bool cpuOnly) {
		// Examples on platform "win-cpu-x64": runtime "win-vulkan-x64" selects Vulkan0, and the
		// CPU runtime gets "--device none". A macos runtime selects MTL0. cpuOnly always forces
		// "--device none". Any other platform without a Vulkan build gets no device flags.
		if (!cpuOnly && runtime==VulkanRuntime(platform)) {
			return " --device Vulkan0 --gpu-layers auto";
		}
		if (!cpuOnly && runtime.StartsWith("macos-", StringComparison.Ordinal)) {
			return " --device MTL0 --gpu-layers auto";
		}
		if (!cpuOnly && VulkanRuntime(platform)==null) {
			return "";
		}
		return " --device none --gpu-layers 0";
	}

	// Runs the Vulkan build where one exists; failures other than low memory go to the fallback unless cancelled
	internal static async Task TryVulkan(string cpuRuntime, Func<string,Task> run, Action<Exception> fallback, CancellationToken token) {
		// Returns at once where no Vulkan build exists. Low memory and cancellation propagate to
		// Supervise. RunServer only ends by throwing, so even a Vulkan server that ran and then
		// exited reaches the fallback.
		string vulkan = VulkanRuntime(cpuRuntime);
		if (vulkan==null) {
			return;
		}
		try {
			await run(vulkan).ConfigureAwait(false);
		} catch (Exception error)
			              when (!token.IsCancellationRequested&&error is not ShortOfMemoryException) {
			fallback(error);
		}
	}

	private async Task Supervise() {
		// The delay on the stop token ends as cancelled, which WhenAny does not rethrow, so
		// Dispose can end the wait before previous finishes.
		await Task.WhenAny(previous,Task.Delay(Timeout.Infinite,stop.Token)).ConfigureAwait(false);
		if (stop.Token.IsCancellationRequested) {
			return;
		}
		ServerTether.Sweep(cache,log);
		// Clears .part files and stage- folders left by an interrupted run before any new download
		// starts.
		RemoveLeftovers(cache);
		using HttpClient download=new() {
			Timeout=TimeSpan.FromMinutes(45)
		};

		// The loopback server is reached directly: no proxy, no redirects
		using HttpClient loopback=new(new HttpClientHandler {
			UseProxy=false,
			AllowAutoRedirect=false
		}) {
			// Limit for each single poll; RunServer keeps polling until its own two-minute
			// deadline.
			Timeout=TimeSpan.FromSeconds(2)
		};
		// Every loopback request carries Key, matching the --api-key given to the server.
		loopback.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",Key);

		// tryVulkan allows one Vulkan attempt, re-armed only after low memory. vulkanFailed blocks
		// that re-arming, modelVerified spares re-hashing on later iterations, and cpuOnly turns
		// true after a Metal failure.
		bool tryVulkan=!cpuPicked;
		bool vulkanFailed=false;
		bool modelVerified=false;
		bool cpuOnly=cpuPicked;
		while (!stop.IsCancellationRequested) {
			try {
				Directory.CreateDirectory(cache);
				string modelFile=Path.Combine(cache,Choice.FileName);
				// Once verified, later iterations only check that the file exists with the
				// expected size.
				if (modelVerified) {
					if (!File.Exists(modelFile)||new FileInfo(modelFile).Length!=Choice.Bytes) {
						modelVerified=false;
					}
				}
				// Voice turned on or a deleted projector forces the full verification pass again.
				if (modelVerified&&VoiceEnabled&&!File.Exists(Path.Combine(cache,Choice.ProjectorFile))) {
					modelVerified=false;
				}
				if (!modelVerified) {
					// toCheck spans both files, so the bar covers both hashes. Example: a 3 GB
					// model and 1 GB projector with 2 GB hashed give 90*2/4 = 45%. Math.Max avoids
					// dividing by zero when neither file exists.
					long checkedBytes=0, toCheck=Size(modelFile)+Size(VoiceEnabled?Path.Combine(cache,Choice.ProjectorFile):null);
					void CountHashed(int bytes) {
						checkedBytes+=bytes;
						startPercent=(int)(CheckedPercent*checkedBytes/Math.Max(1,toCheck));
					}
					// Returning ends the supervisor for good, so Stopped completes with
					// NotDownloaded showing.
					if (!autoDownload&&!File.Exists(modelFile)) {
						log($"{Choice.FileName} is not downloaded and Autodownload models is off.");
						Status=NotDownloaded;
						return;
					}
					// Also ends supervision; the file is fetched again only when a new instance is
					// created for this choice.
					if (!mayDownload&&!File.Exists(modelFile)) {
						warn($"{Choice.FileName} was deleted. It downloads again only if the model is picked again.");
						Removed=true;
						return;
					}
					// Starting is shown only when there is a file to hash; otherwise the previous
					// status stays until the download begins.
					if (File.Exists(modelFile)) {
						startPercent=0;
						Status=Starting;
					}
					// Verified returns false for a missing file too, so weightsNeeded covers both
					// an absent and a corrupt file.
					bool weightsNeeded=!Verified(modelFile,Choice.Hash,stop.Token,CountHashed);
					if (weightsNeeded&&!autoDownload) {
						log($"{Choice.FileName} failed verification and Autodownload models is off.");
						Status=NotDownloaded;
						return;
					}
					bool projectorNeeded=VoiceEnabled&&!Verified(Path.Combine(cache,Choice.ProjectorFile),Choice.ProjectorHash,stop.Token,CountHashed);
					// A missing projector with downloads off disables voice but keeps the text
					// model. The warning is set only if none is already showing.
					if (projectorNeeded&&!autoDownload) {
						log($"{Choice.ProjectorFile} is not downloaded and Autodownload models is off. Voice captions are off.");
						VoiceEnabled=false;
						VoiceMissing=true;
						projectorNeeded=false;
						Warning??=VoiceNotDownloaded;
					}
					// Warns only when a file existed, meaning it was corrupt rather than never
					// downloaded.
					if (weightsNeeded&&File.Exists(modelFile)) {
						warn($"{Choice.FileName} failed verification. Downloading it again.");
					}
					if (projectorNeeded&&File.Exists(Path.Combine(cache,Choice.ProjectorFile))) {
						warn($"{Choice.ProjectorFile} failed verification. Downloading it again.");
					}

					// Throws ShortOfSpaceException when space is short. The general handler then
					// reports it as NoDisk through DiskFull.
					CheckDisk((weightsNeeded?Choice.Bytes:0)+(projectorNeeded?Choice.ProjectorBytes:0));
					if (weightsNeeded) {
						log($"Downloading {Choice.FileName} ({Headroom.Size(Choice.Bytes)}).");
						Status=Downloading+"0%";
						// Download reports 0 to 99 while bytes arrive and 100 only after the hash
						// matches.
						await Download(download,Choice.Url,modelFile,Choice.Hash,stop.Token,Choice.Bytes,
							percent => Status=Downloading+percent+"%").ConfigureAwait(false);
					}
					if (VoiceEnabled) {
						string projectorFile=Path.Combine(cache,Choice.ProjectorFile);
						if (projectorNeeded) {
							log($"Downloading {Choice.ProjectorFile} ({Headroom.Size(Choice.ProjectorBytes)}) for voice captions.");
							Status=DownloadingVoice+"0%";
							await Download(download,Choice.ProjectorUrl,projectorFile,Choice.ProjectorHash,stop.Token,Choice.ProjectorBytes,
								percent => Status=DownloadingVoice+percent+"%").ConfigureAwait(false);
						}
					}
					Installed=true;
					modelVerified=true;
					// From here on a later deletion of a non-first model is treated as removal,
					// not redownloaded.
					mayDownload=Choice==ModelChoice.Available[0];
				}

				// The Vulkan attempt runs at most once per arming. After its fallback the same
				// iteration goes on to the CPU server below. platform holds the CPU runtime key.
				if (tryVulkan) {
					tryVulkan=false;
					await TryVulkan(platform,runtime => RunServer(runtime,download,loopback,stop.Token),
						error => {
							vulkanFailed=true;
							Warning=GpuFailed;
							warn($"Vulkan failed, using CPU: {error.Message.TrimEnd('.')}.{ServerErrors()}");
						},stop.Token).ConfigureAwait(false);
				}
				// Stops here if a stop arrived while Vulkan ran or fell back, instead of launching
				// the CPU server.
				stop.Token.ThrowIfCancellationRequested();
				try {
					await RunServer(platform,download,loopback,stop.Token,cpuOnly).ConfigureAwait(false);
				} catch (MetalStartupException error) when (!cpuOnly&&!stop.IsCancellationRequested) {
					cpuOnly=true;
					Warning=GpuFailed;
					warn($"Metal failed, using CPU: {error.Message.TrimEnd('.')}.{ServerErrors()}");
					continue;
				}
			} catch (OperationCanceledException) when (stop.IsCancellationRequested) {
				return;
			} catch (ShortOfMemoryException error) when (!stop.IsCancellationRequested) {
				// Re-arms Vulkan, because the memory check runs before each runtime and Vulkan
				// counts only half the model.
				tryVulkan=!cpuPicked&&!vulkanFailed;
				// FitsWithoutVoice chooses the voice message. Otherwise, if every Available model
				// is at least as large as Choice, Choice is the smallest, so only closing apps can
				// help.
				Status=error.FitsWithoutVoice?NoMemoryVoice:
							 ModelChoice.Available.All(m=>m.Bytes>=Choice.Bytes)?NoMemorySmallest:NoMemory;
				warn($"{error.Message} Checking again in 15 s.");
				try {
					await Task.Delay(15_000,stop.Token).ConfigureAwait(false);
					continue;
				} catch (OperationCanceledException) {
					return;
				}
			} catch (Exception error) when (!stop.IsCancellationRequested) {
				// Distinguish no internet from exhausted space before the model is ready, load and server failures after
				string status=!modelVerified||Status==SettingUp?(DiskFull(error)?NoDisk:NoInternet):
					Status==Ready?Restarting:openSslMissing?NoOpenSsl:NoStart;
				string stage=!modelVerified?"Model download":Status switch {
					SettingUp=>"Runtime setup",Ready=>"Model server",_=>"Model load",
				};
				Status=status;
				warn($"{stage} failed ({error.GetType().Name}): {error.Message.TrimEnd('.')}. Retrying in 60 s.{ServerErrors()}");
			}
			try {
				// Reached after the general handler or a normal iteration end. The memory and
				// Metal paths use continue and skip this wait.
				await Task.Delay(60_000,stop.Token).ConfigureAwait(false);
			} catch (OperationCanceledException) {
				return;
			}
		}
	}

	/// <summary>
	/// Installs the runtime, starts llama.cpp, polls /v1/models until the alias appears and
	/// confirms GPU offload for Vulkan and Metal. It then publishes Endpoint and waits. It never
	/// returns normally: exit, timeout and cancellation all throw, and the finally clears Endpoint
	/// and kills the process.
	/// </summary>
	private async Task RunServer(
		string runtime,
		HttpClient download,
		HttpClient loopback,
		CancellationToken token,
		bool cpuOnly=false
	) {
		// Vulkan only for the platform's Vulkan build. Metal for any macos runtime unless cpuOnly
		// is set.
		bool vulkan=runtime==VulkanRuntime(platform);
		bool metal=!cpuOnly&&runtime.StartsWith("macos-",StringComparison.Ordinal);
		// Throws ShortOfMemoryException before any runtime download.
		CheckMemory(vulkan);
		startPercent=CheckedPercent;
		Status=SettingUp;
		// A Vulkan runtime download gets one minute, so a slow one can't hold up the CPU fallback
		string server;
		// Linked, so a supervisor stop still cancels the install; only Vulkan gets the 60 s limit.
		using (CancellationTokenSource setupLimit=CancellationTokenSource.CreateLinkedTokenSource(token)) {
			if (vulkan) {
				setupLimit.CancelAfter(TimeSpan.FromSeconds(60));
			}
			try {
				server=await InstallRuntime(download,runtime,setupLimit.Token).ConfigureAwait(false);
			} catch (OperationCanceledException) when (vulkan&&!token.IsCancellationRequested) {
				throw new TimeoutException("Vulkan runtime download did not finish within 60 seconds");
			}
		}
		Process process=null;
		bool offloaded=vulkan||metal;
		try {
			token.ThrowIfCancellationRequested();
			// Binding port 0 lets the OS choose a fresh port for each start.
			int port=FreePort();
			// Offloaded runs use 2 threads; CPU runs use a quarter of the cores clamped to 2 to 4.
			// Examples: 16 cores give 4, and 4 cores give 1, raised to 2.
			int threads=offloaded?2: CpuThreads(Environment.ProcessorCount);
			// A "llama" binary takes the serve verb. File names are relative because the working
			// directory is the cache. The alias is what the readiness poll looks for. CPU runs
			// keep the projector off the GPU with --no-mmproj-offload.
			string arguments=(Path.GetFileNameWithoutExtension(server)=="llama"?"serve ":"")+
				$"--model \"{Choice.FileName}\" "+
				"--alias strafchat --host 127.0.0.1 --port "+port
				+ $" --api-key {Key}"
				+ $" --ctx-size 2048 --parallel 1 --threads {threads}"
				+ " --jinja --swa-full --cache-ram 256 -lv 4"
				+ (VoiceEnabled?$" --mmproj \"{Choice.ProjectorFile}\""+(offloaded?"":" --no-mmproj-offload"):"")
				+ BackendArguments(runtime,platform,cpuOnly);
			startPercent=LoadingPercent;
			Status=Loading;
			ProcessStartInfo run=new(server,arguments) {
				WorkingDirectory=cache,
				UseShellExecute=false,CreateNoWindow=true,
				RedirectStandardOutput=true,RedirectStandardError=true
			};
			// Keeps libraries preloaded into this process out of the server's environment.
			run.EnvironmentVariables.Remove("LD_PRELOAD");
			// Ubuntu runtimes need OpenSSL 3. openSslMissing later picks the NoOpenSsl status if
			// the server fails.
			if (runtime.StartsWith("ubuntu-",StringComparison.Ordinal)) {
				string problem=ProvideOpenSsl(Path.GetDirectoryName(server),runtime.EndsWith("arm64",StringComparison.Ordinal));
				openSslMissing=problem!=null;
				if (problem!=null) {
					warn(problem);
				}
			}

			// Completed with the offloaded layer count once llama.cpp reports it
			TaskCompletionSource<int> offload=new(TaskCreationOptions.RunContinuationsAsynchronously);
			// RunContinuationsAsynchronously keeps awaiting code from running inline on the output
			// event threads that complete these.
			TaskCompletionSource<bool> metalFailed=new(TaskCreationOptions.RunContinuationsAsynchronously);
			process=new Process { StartInfo = run };
			process.OutputDataReceived+=(_,line)=>NoteServerLine(line.Data);
			process.ErrorDataReceived+=(_,line)=>NoteServerLine(line.Data);
			// Only offloaded runs watch output. The first offload line fixes the layer count and
			// later lines are ignored by TrySetResult. Metal init error lines mark metalFailed.
			if (offloaded) {
				DataReceivedEventHandler watch=(_,line)=>{
					int? layers=GpuLayers(line.Data);
					if (layers.HasValue) {
						offload.TrySetResult(layers.Value);
					}
					if (metal&&line.Data!=null&&(line.Data.Contains("ggml_metal_init: error:",StringComparison.OrdinalIgnoreCase)
						||line.Data.Contains("ggml_backend_metal_device_init_backend: error:",StringComparison.OrdinalIgnoreCase))) {
						metalFailed.TrySetResult(true);
					}
				};
				process.OutputDataReceived+=watch;
				process.ErrorDataReceived+=watch;
			}
			if (!process.Start()) {
				throw new IOException("Could not start llama.cpp");
			}
			// Published only after Start, so Dispose never kills an unstarted process.
			running=process;
			ServerTether.Attach(process,cache,warn);
			// Asynchronous reads begin after every handler is attached, so no early line is
			// missed.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			Uri endpoint=new($"http://127.0.0.1:{port}");
			Stopwatch elapsed=Stopwatch.StartNew();
			TimeSpan maxWait=TimeSpan.FromMinutes(2);
			// Polls every 300 ms for up to two minutes, stopping early if the server exits.
			while (!process.HasExited&&elapsed.Elapsed<maxWait) {
				token.ThrowIfCancellationRequested();
				try {
					using HttpResponseMessage response=await loopback.GetAsync(new Uri(endpoint,"/v1/models"),token)
						.ConfigureAwait(false);
					// Re-checks for exit and requires the model list to contain the alias, not
					// just any successful reply.
					if (response.IsSuccessStatusCode&&!process.HasExited) {
						string body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
						if (JObject.Parse(body)["data"]?.Any(m => (string)m["id"]=="strafchat")==true) {
							break;
						}
					}
				} catch (HttpRequestException) {
					// not yet listening
				} catch (OperationCanceledException) when (!token.IsCancellationRequested) {
					// per-request timeout only — keep polling until deadline
				}
				await Task.Delay(300,token).ConfigureAwait(false);
			}
			token.ThrowIfCancellationRequested();
			if (process.HasExited) {
				// The parameterless wait also lets the redirected output finish, so a late Metal
				// error line still reaches metalFailed.
				process.WaitForExit();
				if (metal) {
					// A Metal exit throws MetalStartupException so Supervise retries on the CPU.
					// The message tells an init error apart from a plain exit.
					throw new MetalStartupException(metalFailed.Task.IsCompleted
						?"Metal backend initialization failed"
						:$"llama.cpp exited before the model became ready, code {process.ExitCode}");
				}
			}
			// Covers a timeout, and a non-Metal exit that the previous block did not already throw
			// for.
			if (process.HasExited||elapsed.Elapsed>=maxWait) {
				if (metal) {
					throw new MetalStartupException("llama.cpp did not become ready");
				}
				throw new IOException($"Server did not become ready ({runtime}"+(process.HasExited?$", exit code {process.ExitCode}":"")+")");
			}

			// The offload line may come just after the server answers
			if (vulkan||metal) {
				// Waits up to one second for the offload line.
				await Task.WhenAny(offload.Task,Task.Delay(1000,token)).ConfigureAwait(false);
				token.ThrowIfCancellationRequested();
			}
			// Example: "offloaded 85/85 layers to GPU" gives 85 and GPU, while "offloaded 0/85"
			// counts as CPU. CPU runs never attach the watcher, so they always report CPU.
			bool gpu=offload.Task.IsCompleted&&offload.Task.Result>0;
			// An unconfirmed Vulkan start throws IOException, which TryVulkan turns into the CPU
			// fallback.
			if (vulkan&&(!gpu||process.HasExited)) {
				throw new IOException("No GPU layers were confirmed");
			}
			if (metal&&(!gpu||process.HasExited)) {
				throw new MetalStartupException("No Metal GPU layers were confirmed");
			}
			Backend=gpu?"GPU":"CPU";
			// Published only after readiness and offload are confirmed; the finally clears it
			// again.
			Endpoint=new Uri(endpoint,"/v1/chat/completions");
			Status=Ready;
			log($"Model server ready on {Backend} ({runtime}, llama.cpp {Release}) in {elapsed.Elapsed.TotalSeconds:0.0} s.");
			while (!process.HasExited) {
				await Task.Delay(500,token).ConfigureAwait(false);
			}
			// An exit after Ready is reported as Metal, so the retry uses the CPU, or as
			// IOException, which Supervise shows as Restarting.
			if (metal) {
				throw new MetalStartupException($"Metal model server exited with code {process.ExitCode}");
			}
			throw new IOException($"Server exited with code {process.ExitCode}");
		} finally {
			// Runs on every exit path, so no caller keeps an endpoint for a dead server.
			Endpoint=null;
			Backend=null;
			running=null;
			if (process!=null) {
				try {
					// HasExited throws InvalidOperationException when no process is attached,
					// which the empty catch absorbs.
					if (!process.HasExited) {
						process.Kill();
						if (!process.WaitForExit(5000)) {
							warn("Model server did not stop within 5 s.");
						}
					}
				} catch (InvalidOperationException) {}
				finally {
					process.Dispose();
					ServerTether.Detach(cache);
				}
			}
		}
	}

	/// <summary>
	/// Derives from IOException, so any handler for IOException also covers it.
	/// </summary>
	private sealed class MetalStartupException(string message):IOException(message);

	/// <summary>
	/// Returns 0 for null or missing files, so absent files add nothing to the hashing total.
	/// </summary>
	private static long Size(string file)=>file!=null&&File.Exists(file)?new FileInfo(file).Length:0;

	/// <summary>
	/// Hashes in 1 MiB blocks, checks cancellation and reports each block's byte count between
	/// blocks. A missing file returns false. The hex comparison ignores case.
	/// </summary>
	internal static bool Verified(
		string file,
		string expected,
		CancellationToken token=default,
		Action<int> read=null
	) {
		if (!File.Exists(file)) {
			return false;
		}
		using FileStream input=File.OpenRead(file);
		using SHA256 hash=SHA256.Create();
		byte[] buffer=new byte[1_048_576];
		int count;
		while ((count=input.Read(buffer,0,buffer.Length))>0) {
			token.ThrowIfCancellationRequested();
			_=hash.TransformBlock(buffer,0,count,null,0);
			read?.Invoke(count);
		}
		_=hash.TransformFinalBlock(buffer,0,0);
		// BitConverter separates bytes with dashes, which are removed before comparing.
		return string.Equals(BitConverter.ToString(hash.Hash).Replace("-",""),expected,StringComparison.OrdinalIgnoreCase);
	}
	/// <summary>
	/// Streams into a uniquely named .part file beside the target, verifies it, then moves it into
	/// place. The finally removes the part file on every path.
	/// </summary>
	internal static async Task Download(
		HttpClient client,
		string url,
		string file,
		string hash,
		CancellationToken token,
		long expectedBytes=0,
		Action<int> progress=null
	) {
		// A unique name keeps two concurrent downloads of the same file from sharing a part file.
		string partial=file+"."+Guid.NewGuid().ToString("N")+".part";
		try {
			using HttpResponseMessage response=await client
				.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,token)
				.ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			using Stream input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
			using FileStream output=new(partial,FileMode.Create,FileAccess.Write,FileShare.None);
			if (progress==null) {
				await input.CopyToAsync(output,131_072,token).ConfigureAwait(false);
			} else {
				// Content-Length wins, else expectedBytes. Example: 1.5 GB written of 3 GB reports
				// 50, capped at 99, and only changes are reported.
				long total=response.Content.Headers.ContentLength??expectedBytes, written=0;
				int last=0;
				byte[] buffer=new byte[131_072];
				int count;
				while ((count=await input.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))>0) {
					await output.WriteAsync(buffer,0,count,token).ConfigureAwait(false);
					written+=count;
					// 100% is reported only after verification
					int percent=total>0?(int)Math.Min(99,100*written/total):0;
					if (percent!=last) {
						last=percent;
						progress(percent);
					}
				}
			}
			// The later using disposal becomes a no-op.
			output.Dispose(); // closed, so that Verified can open the file
			if (!Verified(partial,hash,token)) {
				throw new InvalidDataException("Downloaded file failed SHA-256 verification");
			}
			token.ThrowIfCancellationRequested();
			// If the target already exists and verifies, the part is discarded; a corrupt target
			// is replaced.
			if (File.Exists(file)) {
				if (!Verified(file,hash)) {
					File.Replace(partial,file,null);
				}
			} else {
				// If the move collides with a file that now verifies, the collision is ignored.
				try {
					File.Move(partial,file);
				} catch (IOException) when (Verified(file,hash)) {
					// another download finished the same file first
				}
			}
			progress?.Invoke(100);
		} finally {
			File.Delete(partial);
		}
	}

	/// <summary>
	/// Reuses an intact install. Otherwise it downloads into a stage- folder, extracts, checks for
	/// a server, writes the manifest and moves the folder into place. The finally deletes the
	/// staging folder if the move did not consume it.
	/// </summary>
	private async Task<string> InstallRuntime(
		HttpClient client,
		string runtime,
		CancellationToken token
	) {
		string installed=Path.Combine(cache,Release+"-"+runtime);
		if (Directory.Exists(installed)) {
			if (Intact(installed)) {
				return FindServer(installed);
			}
			warn("llama.cpp files are missing or changed. Reinstalling.");
			// Deleted so the fresh copy can be moved into the same path.
			Directory.Delete(installed,true);
		}
		string hash=RuntimeHash(runtime);
		bool windows=runtime.StartsWith("win-",StringComparison.Ordinal);
		string extension=windows?".zip":".tar.gz";
		string archive="llama-"+Release+"-bin-"+runtime+extension;
		string staging=Path.Combine(cache,"stage-"+Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(staging);
		try {
			string downloaded=Path.Combine(staging,"runtime"+extension);
			log($"Downloading llama.cpp {Release} for {runtime}.");
			await Download(client,"https://github.com/ggml-org/llama.cpp/releases/download/"+
				Release+"/"+archive,downloaded,hash,token).ConfigureAwait(false);
			{
				if (windows) {
					System.IO.Compression.ZipFile.ExtractToDirectory(downloaded,staging);
				} else {
					// tar extracts the fixed archive name inside the staging folder.
					ProcessStartInfo start=new("/usr/bin/tar","-xzf runtime.tar.gz") {
						WorkingDirectory=staging,UseShellExecute=false
					};
					using Process process=Process.Start(start)
						?? throw new IOException("Could not start tar");
					process.WaitForExit();
					if (process.ExitCode!=0) {
						throw new InvalidDataException("Runtime extraction failed");
					}
				}
				// Deleted before WriteManifest, so the archive is not listed.
				File.Delete(downloaded);
				// Throws for an archive without a server before it can become an install.
				FindServer(staging);
				WriteManifest(staging);
				token.ThrowIfCancellationRequested();
				try {
					// If another instance already moved its copy into place, that copy is used
					// instead.
					Directory.Move(staging,installed);
				} catch (IOException) when (Directory.Exists(installed)) {
					// Another instance moved its copy into place first
				}
				return FindServer(installed);
			}
		} finally {
			if (Directory.Exists(staging)) {
				Directory.Delete(staging,true);
			}
		}
	}

	/// <summary>
	/// Each line reads "size&lt;TAB&gt;relative path". Example: "48213\tbin/llama-server".
	/// </summary>
	internal static void WriteManifest(string folder)=>File.WriteAllLines(
		Path.Combine(folder,Manifest),
		Directory.GetFiles(folder,"*",SearchOption.AllDirectories)
			.Select(file=>new FileInfo(file).Length+"\t"+file[(folder.Length+1)..])
			.ToArray());

	// A runtime folder is intact when every file in its manifest exists with the listed size
	internal static bool Intact(string folder) {
		try {
			string[] files=File.ReadAllLines(Path.Combine(folder,Manifest));
			return files.Length>0&&files.All(line => {
				string[] parts=line.Split('\t',2);
				return parts.Length==2&&long.TryParse(parts[0],out long bytes)
				   &&new FileInfo(Path.Combine(folder,parts[1])) is {Exists: true} file&&file.Length==bytes;
			});
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) {
			return false;
		}
	}

	// Deletes partial downloads and staging folders an interrupted run left behind
	internal static void RemoveLeftovers(string cache) {
		string[] children;
		try {
			children=Directory.Exists(cache)?Directory.GetFileSystemEntries(cache):[];
		} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {
			return;
		}
		foreach (string child in children) {
			string name=Path.GetFileName(child);
			try {
				if (name.EndsWith(".part",StringComparison.Ordinal)&&File.Exists(child)) {
					File.Delete(child);
				} else if (name.StartsWith("stage-",StringComparison.Ordinal)&&Directory.Exists(child)) {
					Directory.Delete(child,true);
				}
			} catch (Exception error) when (error is IOException or UnauthorizedAccessException) {}
		}
	}

	/// <summary>
	/// Both libraries must be found in the same folder.
	/// </summary>
	private static readonly string[] OpenSsl=["libssl.so.3","libcrypto.so.3"];

// Returns null when OpenSSL 3 is available, copying it next to the server from the host under /run/host if needed, else a warning
internal static string ProvideOpenSsl(string folder, bool arm, string root="") {
	string tag=arm?"aarch64-linux-gnu":"x86_64-linux-gnu";
	string[] places=["/usr/lib/"+tag,"/lib/"+tag,"/usr/lib64","/lib64","/usr/lib","/lib"];

	if (places.Any(place=>OpenSsl.All(name=>File.Exists(Path.Combine(root+place,name))))) {
		return null;
	}

	string host=places.Select(place=>root+"/run/host"+place)
		.Where(d=>OpenSsl.All(name=>File.Exists(Path.Combine(d,name))))
		.FirstOrDefault();
	if (host==null) {
		return "OpenSSL 3 (libssl.so.3) was not found. llama.cpp needs it: install your system's libssl3 or openssl package.";
	}
	try {
		foreach (string name in OpenSsl) {
			FileInfo source=new(Path.Combine(host,name));
			FileInfo destination=new(Path.Combine(folder,name));
			// Copies when the file beside the server is missing, differs in size or is older than
			// the host's copy.
			if (!destination.Exists||destination.Length!=source.Length||destination.LastWriteTimeUtc<source.LastWriteTimeUtc) {
				_=source.CopyTo(destination.FullName,true);
			}
		}
		return null;
	} catch (Exception error)when(error is IOException or UnauthorizedAccessException) {
		return $"Could not copy OpenSSL 3 from {host}: {error.Message}";
	}
}
// Keeps 1 GiB of disk free after the download
private void CheckDisk(long bytes) {
	if (bytes<=0) {
		return;
	}
	if (Headroom.FreeDisk(cache) is {} free&&free-bytes<Headroom.DiskMargin) {
		throw new ShortOfSpaceException(
			"Not enough disk space: "+Headroom.Size(free)+" free, "
			+Headroom.Size(bytes+Headroom.DiskMargin)+" needed for the download."
		);
	}
}

// Under Vulkan half the model's memory is counted against free RAM
private void CheckMemory(bool vulkan) {
	if (Headroom.FreeMemory() is not {} free) {
		return;
	}
	long needed=Headroom.MemoryFor(Choice,VoiceEnabled), minimum=Headroom.MemoryFor(Choice,false);
	if (vulkan) {
		needed/=2;
		minimum/=2;
	}
	if (free>=needed) {
		return;
	}
	throw new ShortOfMemoryException(
		$"Not enough free memory for {Choice.Name}: {Headroom.Size(free)} free, {Headroom.Size(needed)} needed.",
		VoiceEnabled&&free>=minimum
	);
}

// Windows disk-full errors (39, 112), and the "No space left" message elsewhere
internal static bool DiskFull(Exception error) {
	for (Exception e=error; e!=null; e=e.InnerException) {
		if (e is ShortOfSpaceException) {
			return true;
		}
		if (e is IOException&&((e.HResult&0xFFFF)==0x27||(e.HResult&0xFFFF)==0x70
				   ||e.Message.Contains("No space left",StringComparison.OrdinalIgnoreCase)
				   ||e.Message.Contains("disk full",StringComparison.OrdinalIgnoreCase))) {
			return true;
		}
	}
	return false;
}

// Server executable names, searched in order; `llama` takes a `serve` verb
	private static readonly string[] ServerNames=["llama-server","llama"];
	/// <summary>
	/// Captures the first number only, tolerating spacing and "layer" or "layers". Example:
	/// "offloaded 33/33 layers to GPU" gives 33.
	/// </summary>
	private static readonly Regex OffloadedLayers=new(@"offloaded\s+([0-9]+)\s*/\s*[0-9]+\s+layers?\s+to\s+GPU\b",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);

/// <summary>
/// Searches recursively and adds .exe where the separator is a backslash. The first name with any
/// match wins; it throws when neither exists.
/// </summary>
private static string FindServer(string root) {
	string extension=Path.DirectorySeparatorChar=='\\'?".exe":"";
	foreach (string name in ServerNames) {
		if (Directory.EnumerateFiles(root,name+extension,SearchOption.AllDirectories)
			    .FirstOrDefault() is {} found) {
			return found;
		}
	}
	throw new FileNotFoundException("The runtime contains no llama server");
}
/// <summary>
/// The listener is stopped before returning, so llama.cpp can bind the port.
/// </summary>
private static int FreePort() {
	TcpListener listener=new(IPAddress.Loopback,0);
	try {
		listener.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	} finally {
		listener.Stop();
	}
}

	/// <summary>
	/// Cancelling ends Supervise and any RunServer wait, and the direct kill stops the server
	/// without waiting for them. Kill can throw InvalidOperationException or Win32Exception, which
	/// are absorbed. Dispose does not wait for Stopped.
	/// </summary>
	public void Dispose() {
		stop.Cancel();
		Process process=Interlocked.Exchange(ref running,null);
		try {
			if (process!=null&&!process.HasExited) {
				process.Kill();
			}
		} catch (InvalidOperationException) {
		} catch (System.ComponentModel.Win32Exception) {
		}
		ServerTether.Detach(cache);
	}
}
