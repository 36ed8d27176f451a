using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Strafchat;

/// <summary>
/// What the machine has to spare before a model is downloaded and loaded:
/// free disk space on the model folder's volume and free memory, read from
/// the operating system.
/// </summary>
internal static class Headroom
{
	/// <summary>
	/// This is a binary gigabyte of 1,073,741,824 bytes, so Size prints DiskMargin decimally as
	/// «1.1 GB».
	/// </summary>
	private const long GB = 1L << 30;

	/// <summary>Disk space kept aside beyond a download's own size.</summary>
	internal const long DiskMargin = GB;

	/// <summary>Memory charged on top of a model's own footprint for the
	/// server process running it.</summary>
	internal const long ServerOverhead = 600L * 1024 * 1024;

	/// <summary>
	/// The projector counts only when voice is both wanted and supported. With Bytes 4,000,000,000
	/// and ProjectorBytes 600,000,000 this is 4,000,000,000 + 600,000,000 + 629,145,600 =
	/// 5,229,145,600.
	/// </summary>
	internal static long MemoryFor(ModelChoice model, bool hearing) =>
		model.Bytes + (hearing && model.SupportsVoice ? model.ProjectorBytes : 0) + ServerOverhead;

	/// <summary>Free space (bytes) on the volume holding <paramref
	/// name="folder"/>, or null when it cannot be read.</summary>
	internal static long? FreeDisk(string folder)
	{
		try
		{
			// A relative folder is resolved first so it can be matched against absolute drive
			// roots.
			var path = Path.GetFullPath(folder);
			// ordinal matches, longest mount first: "/data2/ollama" sits
			// inside "/data2" on a multi-volume host as well as inside "/"
			var comparison = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
				? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			var drive = DriveInfo.GetDrives()
				.Where(d => d.IsReady && path.StartsWith(d.RootDirectory.FullName, comparison))
				.OrderByDescending(d => d.RootDirectory.FullName.Length)
				.FirstOrDefault();
			// Null when no ready drive's root prefixes the path.
			return drive?.AvailableFreeSpace;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
		{
			// a path that resolves to no drive is the same as one we cannot read
			return null;
		}
	}

	/// <summary>Memory the machine could give a model right now, asked of the
	/// operating system. Null on a platform none of these read.</summary>
	internal static long? FreeMemory()
	{
		try
		{
			// Windows and macOS are asked first; any other system is read from /proc/meminfo and
			// gives null when that file is absent.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return WindowsFree();
			if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return MacFree();
			if (File.Exists("/proc/meminfo")) return LinuxFree(File.ReadAllLines("/proc/meminfo"));
		}
		catch (Exception e) when (e is not OutOfMemoryException)
		{
			// a machine whose figures we cannot read is an unknown
		}
		return null;
	}

	// «MemAvailable» is what Linux kernels from 3.14 on publish precisely for
	// this decision.
	internal static long? LinuxFree(string[] meminfo)
	{
		// A meminfo without this line gives null rather than a guess.
		var line = meminfo.FirstOrDefault(l => l.StartsWith("MemAvailable:", StringComparison.Ordinal));
		var parts = line?.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
		// The figure is in kB, so «MemAvailable:  8123456 kB» gives 8,318,418,944 bytes.
		return parts is { Length: >= 2 } && long.TryParse(parts[1], out var kb)
			? kb * 1024 : null;
	}

	// «kern.memorystatus_level» is the percentage of memory left, and
	// «hw.memsize» the total it is a percentage of.
	private static long? MacFree()
	{
		var start = new System.Diagnostics.ProcessStartInfo("/usr/sbin/sysctl", "-n kern.memorystatus_level hw.memsize")
		{
			UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
		};
		using var child = System.Diagnostics.Process.Start(start)!;
		// The output is read to its end before waiting, so a full pipe cannot stall the child; a
		// child still running after 2000 ms gives null.
		var output = child.StandardOutput.ReadToEnd();
		return child.WaitForExit(2000) ? MacFree(output) : null;
	}

	internal static long? MacFree(string sysctl)
	{
		var parts = sysctl.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		// With -n the two values come one per line in the order asked. «42\n17179869184» gives
		// 17179869184 / 100 * 42 = 7,215,545,022, and a percentage outside 0 to 100 gives null.
		return parts.Length >= 2 && int.TryParse(parts[0].Trim(), out var percentFree)
			&& long.TryParse(parts[1].Trim(), out var total)
			&& percentFree is >= 0 and <= 100
			? total / 100 * percentFree : null;
	}

	// «GlobalMemoryStatusEx» fills MEMORYSTATUSEX, whose «ullAvailPhys» is the
	// physical memory currently available; «dwLength» must hold the struct's
	// own size.
	[StructLayout(LayoutKind.Sequential)]
	private struct MemoryStatus
	{
		/// <summary>
		/// The layout is sequential, so field order and widths must match MEMORYSTATUSEX or the
		/// call fills the wrong fields.
		/// </summary>
		internal uint Length, Load;
		internal ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile,
			TotalVirtual, AvailVirtual, AvailExtendedVirtual;
	}
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

	private static long? WindowsFree()
	{
		var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
		// A failed call gives null, the same as a platform that cannot be read.
		return GlobalMemoryStatusEx(ref status) ? (long)status.AvailPhys : null;
	}

	/// <summary>A size the way the downloads print theirs — decimal, the same
	/// «4.4 GB» on screen and in the log. Locale-free.</summary>
	internal static string Size(long bytes) =>
		bytes >= 1_000_000_000 ? Format(bytes / 1e9, "GB") :
		bytes >= 1_000_000 ? Format(bytes / 1e6, "MB") :
		bytes >= 1_000 ? Format(bytes / 1e3, "KB") : bytes + " B";

	/// <summary>
	/// Invariant culture keeps the dot on comma locales, so 4,400,000,000 bytes print as «4.4 GB».
	/// </summary>
	private static string Format(double value, string unit) => value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
}

/// <summary>
/// A model that will not download because the disk is short of space.
/// </summary>
internal sealed class ShortOfSpaceException : IOException
{
	public ShortOfSpaceException(string message) : base(message) {}
}

/// <summary>
/// A model whose resident footprint does not fit the machine's free memory
/// right now. <see cref="FitsWithoutVoice"/> tells whether it would fit
/// without its voice part.
/// </summary>
internal sealed class ShortOfMemoryException : Exception
{
	internal readonly bool FitsWithoutVoice;

	internal ShortOfMemoryException(string message, bool fitsWithoutVoice) : base(message) =>
		FitsWithoutVoice = fitsWithoutVoice;
}
