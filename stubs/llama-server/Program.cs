// Stands in for llama.cpp's llama-server, which can't be had here: the same command line and the same
// loopback OpenAI-style HTTP API with the api key enforced. The "model" is Debian's apertium for text
// and Debian's pocketsphinx_continuous for audio (Model.cs); without them the text comes back unchanged
// and audio as "-", as from a model that could not do it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LlamaServerStandIn;

internal static class Program {
	/// <summary>
	/// Only these options are accepted, and any other fails as an invalid argument, while
	/// llama-server takes many more.
	/// </summary>
	private static readonly string[] Flags=["--jinja","--swa-full","--no-mmproj-offload"];
	private static readonly string[] Valued=["--model","--alias","--host","--port","--api-key","--ctx-size",
		"--parallel","--threads","--cache-ram","-lv","--mmproj","--device","--gpu-layers"];
	private static readonly JsonSerializerOptions Plain=new() { Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	private static readonly Regex Words=new(@"\S+");
	private static string alias, key;

	internal static void Log(string line)=>Console.Error.WriteLine(line);

	private static int Fail(string line) {
		Log(line);
		return 1;
	}

	private static int Main(string[] args) {
		Dictionary<string,string> options=new();
		// `llama serve ...` takes the same options as llama-server
		for (int i=args.Length>0&&args[0]=="serve"?1:0; i<args.Length; i++) {
			if (Flags.Contains(args[i])) {
				options[args[i]]="";
			} else if (Valued.Contains(args[i])&&i+1<args.Length) {
				options[args[i]]=args[++i];
			} else {
				return Fail($"error: invalid argument: {args[i]}");
			}
		}
		string model=options.GetValueOrDefault("--model");
		string host=options.GetValueOrDefault("--host","127.0.0.1");
		alias=options.GetValueOrDefault("--alias",model);
		key=options.GetValueOrDefault("--api-key");
		if (!int.TryParse(options.GetValueOrDefault("--port","8080"),out int port)) {
			return Fail("error: invalid --port");
		}
		Log("build: stand-in for llama-server; text by apertium, audio by pocketsphinx_continuous");
		Log("main: "+Model.Tools());
		if (model==null||!File.Exists(model)) {
			Log($"llama_model_load: error loading model: file not found: {model}");
			return Fail("main: exiting due to model loading error");
		}
		// Only the GGUF header is read, for a layer count, and no tensors are loaded, unlike
		// llama-server; a file that is not GGUF still starts the server, with 0 layers.
		long layers=Layers(model);
		Log($"llama_model_loader: loaded {model} ({new FileInfo(model).Length} bytes)");
		Log($"print_info: n_layer = {layers}");
		// This machine has no GPU: a GPU device asked for cannot be had, so the caller falls back to CPU
		string device=options.GetValueOrDefault("--device");
		if (device!=null&&device!="none") {
			return Fail($"error: no usable GPU found (device {device} requested)");
		}
		Log($"load_tensors: offloaded 0/{layers} layers to GPU");
		if (options.TryGetValue("--mmproj",out string projector)) {
			if (!File.Exists(projector)) {
				return Fail($"clip_model_loader: error: failed to load multimodal projector: file not found: {projector}");
			}
			Log($"clip_model_loader: loaded multimodal projector {projector} ({new FileInfo(projector).Length} bytes)");
		}
		HttpListener listener=new();
		listener.Prefixes.Add($"http://{(host=="0.0.0.0"?"+":host)}:{port}/");
		try {
			listener.Start();
		} catch (HttpListenerException error) {
			return Fail($"error: couldn't bind HTTP server socket, hostname: {host}, port: {port}: {error.Message}");
		}
		Log($"main: server is listening on http://{host}:{port} - starting the main loop");
		while (true) {
			HttpListenerContext context=listener.GetContext();
			_=Task.Run(()=>Serve(context));
		}
	}

	// The layer count from a GGUF file's "<arch>.block_count" entry; 0 for a file that holds none
	private static long Layers(string file) {
		try {
			using BinaryReader read=new(File.OpenRead(file));
			if (read.ReadUInt32()!=0x46554747||read.ReadUInt32()<2) {
				return 0;
			}
			read.ReadUInt64();
			ulong entries=read.ReadUInt64();
			for (ulong i=0; i<entries; i++) {
				string name=Encoding.UTF8.GetString(read.ReadBytes((int)read.ReadUInt64()));
				uint type=read.ReadUInt32();
				if (name.EndsWith(".block_count",StringComparison.Ordinal)&&type is 4 or 5) {
					return read.ReadUInt32();
				}
				Skip(read,type);
			}
		} catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException) {}
		return 0;
	}

	private static void Skip(BinaryReader read, uint type) {
		if (type==8) {
			read.BaseStream.Seek((long)read.ReadUInt64(),SeekOrigin.Current);
		} else if (type==9) {
			uint inner=read.ReadUInt32();
			for (ulong n=read.ReadUInt64(); n>0; n--) {
				Skip(read,inner);
			}
		} else {
			read.BaseStream.Seek(type switch {
				0 or 1 or 7=>1, 2 or 3=>2, 4 or 5 or 6=>4, 10 or 11 or 12=>8,
				_=>throw new InvalidDataException("unknown GGUF type "+type),
			},SeekOrigin.Current);
		}
	}

	private static void Serve(HttpListenerContext context) {
		HttpListenerRequest request=context.Request;
		int status;
		string body;
		try {
			(status,body)=Answer(request);
		} catch (Exception error) when (error is JsonException or FormatException or InvalidOperationException
			or KeyNotFoundException or InvalidDataException) {
			(status,body)=(400,Error(400,error.Message,"invalid_request_error"));
		}
		byte[] bytes=Encoding.UTF8.GetBytes(body);
		try {
			context.Response.StatusCode=status;
			context.Response.ContentType="application/json; charset=utf-8";
			context.Response.ContentLength64=bytes.Length;
			context.Response.OutputStream.Write(bytes);
			context.Response.Close();
		} catch (Exception error) when (error is HttpListenerException or IOException or ObjectDisposedException) {
			// the client went away
		}
		Log($"srv  log_server_r: request: {request.HttpMethod} {request.Url?.AbsolutePath} {request.RemoteEndPoint?.Address} {status}");
	}

	private static string Error(int code, string message, string type)=>
		JsonSerializer.Serialize(new { error=new { code, message, type } },Plain);

	private static (int, string) Answer(HttpListenerRequest request) {
		if (key!=null&&request.Headers["Authorization"]!="Bearer "+key) {
			return (401,Error(401,"Invalid API Key","authentication_error"));
		}
		switch (request.HttpMethod+" "+request.Url?.AbsolutePath) {
			case "GET /health":
				return (200,JsonSerializer.Serialize(new { status="ok" }));
			case "GET /v1/models":
				return (200,JsonSerializer.Serialize(new { @object="list", data=new[] { new { id=alias, @object="model" } } },Plain));
			case "POST /v1/chat/completions":
				using (StreamReader reader=new(request.InputStream,Encoding.UTF8)) {
					// A request's stream field is ignored here and the reply is always one JSON
					// body, where llama-server sends server-sent events for a streamed request.
					return (200,Complete(JsonDocument.Parse(reader.ReadToEnd()).RootElement));
				}
			default:
				return (404,Error(404,"File Not Found","not_found_error"));
		}
	}

	private static string Complete(JsonElement root) {
		List<(string role, string text, byte[] audio)> messages=[];
		foreach (JsonElement message in root.GetProperty("messages").EnumerateArray()) {
			JsonElement content=message.GetProperty("content");
			string text=content.ValueKind==JsonValueKind.String?content.GetString():"";
			byte[] audio=null;
			if (content.ValueKind==JsonValueKind.Array) {
				foreach (JsonElement part in content.EnumerateArray()) {
					// Parts of any other type, such as images, are skipped in this stub, so a
					// projector given with --mmproj plays no part in the reply, unlike in
					// llama-server.
					switch (part.GetProperty("type").GetString()) {
						case "text":
							text+=(text.Length>0?"\n":"")+part.GetProperty("text").GetString();
							break;
						case "input_audio":
							audio=Convert.FromBase64String(part.GetProperty("input_audio").GetProperty("data").GetString());
							break;
					}
				}
			}
			messages.Add((message.GetProperty("role").GetString(),text,audio));
		}
		(string role, string text, byte[] audio) last=messages.LastOrDefault(m=>m.role=="user");
		if (last.role==null) {
			throw new InvalidDataException("no user message");
		}
		// The prompt the languages are read from: the system and user texts
		string prompt=string.Join("\n",messages.Where(m=>m.role is "system" or "user").Select(m=>m.text));
		string reply=last.audio!=null?Model.Hear(last.audio):Model.Translate(prompt,last.text);
		// Words stand for tokens
		string finish="stop";
		if (root.TryGetProperty("max_tokens",out JsonElement most)&&most.ValueKind==JsonValueKind.Number
			&&Words.Matches(reply) is var words&&words.Count>most.GetInt32()) {
			reply=most.GetInt32()<=0?"":reply[..(words[most.GetInt32()-1].Index+words[most.GetInt32()-1].Length)];
			finish="length";
		}
		return JsonSerializer.Serialize(new {
			@object="chat.completion",
			created=DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
			model=alias,
			choices=new[] { new { index=0, message=new { role="assistant", content=reply }, finish_reason=finish } },
			usage=new { prompt_tokens=messages.Sum(m=>Words.Matches(m.text).Count), completion_tokens=Words.Matches(reply).Count },
		},Plain);
	}
}
