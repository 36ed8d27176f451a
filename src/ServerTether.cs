/*
 * Keeps a spawned model server from outliving the game process. Attach records both process ids in
 * a file in the cache folder and ties the server to the current process: a job object on Windows,
 * a background shell watcher elsewhere. Detach removes the record. Sweep stops a server left by an
 * earlier run whose game is gone. It must run before Attach in a session, because a record naming
 * the current process counts as dead.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Strafchat;

internal static class ServerTether
{
	private const string PidFile = "llama-server.pid";

	/// <summary>
	/// The job handle is created on the first Windows Attach and reused for later servers. It is
	/// never closed here, so it lasts until the process exits.
	/// </summary>
	private static IntPtr job;

	internal static void Attach(Process server, string cache, Action<string> warn)
	{
		int id = Process.GetCurrentProcess().Id;
		try
		{
			// The record format is "serverId gameId", separated by one space, which Sweep splits
			// and parses.
			File.WriteAllText(Path.Combine(cache, PidFile), server.Id + " " + id);
		}
		catch (IOException ex)
		{
			warn("Could not record the model server process ID: " + ex.Message);
		}
		catch (UnauthorizedAccessException ex)
		{
			warn("Could not record the model server process ID: " + ex.Message);
		}
		// A failure to write the record or to tie the processes only warns; the server keeps
		// running either way.
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				KillWithGame(server);
			}
			else
			{
				Watch(server.Id, id);
			}
		}
		catch (Exception ex) when (ex is Win32Exception || ex is EntryPointNotFoundException || ex is DllNotFoundException || ex is InvalidOperationException)
		{
			warn("Could not tie the model server to the game process: " + ex.Message);
		}
	}

	internal static void Detach(string cache)
	{
		try
		{
			File.Delete(Path.Combine(cache, PidFile));
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	internal static void Sweep(string cache, Action<string> log)
	{
		string path = Path.Combine(cache, PidFile);
		string[] parts;
		try
		{
			parts = !File.Exists(path) ? null : File.ReadAllText(path).Split(' ');
		}
		catch (IOException)
		{
			return;
		}
		catch (UnauthorizedAccessException)
		{
			return;
		}
		// A malformed record is left in place and the sweep stops.
		if (parts == null || parts.Length != 2 || !int.TryParse(parts[0], out var serverId) || !int.TryParse(parts[1], out var gameId))
		{
			return;
		}
		if (!Alive(gameId))
		{
			try
			{
				using Process process = Process.GetProcessById(serverId);
				// The name check keeps the sweep from killing an unrelated process that now has
				// the recorded id.
				if (process.ProcessName.Contains("llama", StringComparison.OrdinalIgnoreCase))
				{
					process.Kill();
					log("Stopped a model server left running by a previous session.");
				}
			}
			catch (ArgumentException)
			{
			}
			catch (InvalidOperationException)
			{
			}
			catch (Win32Exception)
			{
			}
		}
		// The record is deleted whether or not the recorded game was still alive.
		Detach(cache);
	}

	private static bool Alive(int id)
	{
		if (id == Process.GetCurrentProcess().Id)
		{
			return false;
		}
		try
		{
			using Process process = Process.GetProcessById(id);
			return !process.HasExited;
		}
		catch (ArgumentException)
		{
			return false;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}

	internal static void Watch(int server, int game)
	{
		// The loop probes both processes with kill -0 once a second. When the game disappears, it
		// sends the default signal to the server; if the server exits first, the final kill fails
		// quietly. The Process object is disposed at once while the shell keeps running.
		string arguments = $"while kill -0 {game} 2>/dev/null && kill -0 {server} 2>/dev/null; do sleep 1; done; kill {server} 2>/dev/null";
		Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + arguments + "\"")
		{
			UseShellExecute = false,
			CreateNoWindow = true
		})?.Dispose();
	}

	private static void KillWithGame(Process server)
	{
		if (job == IntPtr.Zero)
		{
			IntPtr created = CreateJobObject(IntPtr.Zero, null);
			if (created == IntPtr.Zero)
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			// Flag 8192 is the kill-on-job-close limit, and info class 9 selects the extended
			// limit structure. Together they make the server terminate when the last job handle
			// closes, which happens when this process ends.
			ExtendedLimits info = new ExtendedLimits
			{
				Basic = new BasicLimits
				{
					LimitFlags = 8192u
				}
			};
			if (!SetInformationJobObject(created, 9, ref info, (uint)Marshal.SizeOf<ExtendedLimits>()))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			job = created;
		}
		if (!AssignProcessToJobObject(job, server.Handle))
		{
			throw new Win32Exception(Marshal.GetLastWin32Error());
		}
	}

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr CreateJobObject(IntPtr attributes, string name);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimits info, uint length);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);

	/// <summary>
	/// Field order and widths must mirror the native job limit structures, because
	/// Marshal.SizeOf&lt;ExtendedLimits&gt;() is passed as the buffer length. Reordering or
	/// retyping a field makes SetInformationJobObject fail.
	/// </summary>
	private struct BasicLimits
	{
		internal long PerProcessUserTimeLimit;

		internal long PerJobUserTimeLimit;

		internal uint LimitFlags;

		internal UIntPtr MinimumWorkingSetSize;

		internal UIntPtr MaximumWorkingSetSize;

		internal uint ActiveProcessLimit;

		internal UIntPtr Affinity;

		internal uint PriorityClass;

		internal uint SchedulingClass;
	}

	private struct ExtendedLimits
	{
		internal BasicLimits Basic;

		internal ulong ReadOperations;

		internal ulong WriteOperations;

		internal ulong OtherOperations;

		internal ulong ReadBytes;

		internal ulong WriteBytes;

		internal ulong OtherBytes;

		internal UIntPtr ProcessMemoryLimit;

		internal UIntPtr JobMemoryLimit;

		internal UIntPtr PeakProcessMemoryUsed;

		internal UIntPtr PeakJobMemoryUsed;
	}
}
