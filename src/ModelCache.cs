/*
 * Resolves how the model cache folder is displayed, and measures or deletes one cached file in it
 * without following any reparse point. Size and Delete both go through InspectFile, which returns
 * the file's length in bytes, or 0 when the folder or the file is absent.
 */
using System;
using System.IO;

namespace Strafchat;

internal static class ModelCache
{
	/// <summary>
	/// Example: folder /home/u/models with home /home/u gives ~/models. /home/user2 is returned
	/// unchanged because the character after the home prefix must be a separator. A folder equal to
	/// home is also returned as is.
	/// </summary>
	internal static string DisplayFolder(string folder, string home, bool windows, string protonData)
	{
		if (windows && !string.IsNullOrEmpty(protonData) && folder.StartsWith("C:", StringComparison.OrdinalIgnoreCase))
		{
			// With protonData /data/ and folder C:\Users\a, this yields /data/pfx/drive_c/Users/a.
			return protonData.TrimEnd('/') + "/pfx/drive_c" + folder.Substring(2).Replace('\\', '/');
		}
		if (string.IsNullOrEmpty(home) || folder.Length <= home.Length || !folder.StartsWith(home, StringComparison.OrdinalIgnoreCase) || (folder[home.Length] != '/' && folder[home.Length] != '\\'))
		{
			return folder;
		}
		return (windows ? "%USERPROFILE%" : "~") + folder.Substring(home.Length);
	}

	internal static long Size(string fileName, string folder) => InspectFile(folder, fileName, delete: false);

	internal static long Delete(string fileName, string folder) => InspectFile(folder, fileName, delete: true);

	private static long InspectFile(string folder, string fileName, bool delete)
	{
		DirectoryInfo directory = new DirectoryInfo(folder);
		FileInfo file = new FileInfo(Path.Combine(directory.FullName, fileName));
		try
		{
			// Every ancestor up to the root is checked, so a link anywhere above the cache makes
			// the call throw instead of reading or deleting. An ancestor whose attributes read as
			// -1 ends the call with 0.
			for (DirectoryInfo current = directory; current != null; current = current.Parent)
			{
				if (current.Attributes == (FileAttributes)(-1))
				{
					return 0L;
				}
				if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
				{
					throw new IOException("Model cache is redirected.");
				}
			}
			FileAttributes attributes = file.Attributes;
			if (attributes == (FileAttributes)(-1))
			{
				return 0L;
			}
			// Reparse points, devices and directories are rejected with an exception, so only a
			// plain file is ever measured or deleted.
			if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Device | FileAttributes.Directory)) != 0)
			{
				throw new IOException("Model cache entry is not a regular file.");
			}
			long length = file.Length;
			if (delete)
			{
				file.Delete();
			}
			return length;
		}
		catch (FileNotFoundException)
		{
			return 0L;
		}
		catch (DirectoryNotFoundException)
		{
			return 0L;
		}
	}
}
